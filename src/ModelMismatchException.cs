/*
 * Raised when the program file's model name differs from the connected device's; HostModel holds
 * the file's name and DeviceModel the device's.
 */
using System;

namespace Elvelio.Cubloc.Download
{
    public class ModelMismatchException : Exception
    {
        private readonly string _hostModel;
        private readonly string _deviceModel;

        internal ModelMismatchException(string hostModel, string deviceModel)
            :base("Model Mismatch")
        {
            _hostModel = hostModel;
            _deviceModel = deviceModel;
        }
    
        public string HostModel { get { return _hostModel; } }
        public string DeviceModel { get { return _deviceModel; } }
    }
}
