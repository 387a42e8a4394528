/*
 * Holds what device identification reported: the model, the firmware version char, the
 * write-disable flag, the XCode and access code challenge pair, and the firmware checksum. The
 * five-value constructor leaves the checksum 0. The copy constructor takes every other value from
 * an existing instance and adds the checksum, which is how the downloader completes the info after
 * its extra reset and checksum query.
 */
namespace Elvelio.Cubloc.Download
{
    public class CublocDeviceInfo
    {
        readonly CublocModel _model;
        readonly char _firmwareVersion;
        readonly bool _isWriteDisabled;
        readonly ushort _xCode;
        readonly ushort _accessCode;
        readonly uint _firmwareValidationCode;

        internal CublocDeviceInfo(CublocDeviceInfo source,
                                  uint firmwareValidationCode)
            : this(source._model, source._firmwareVersion,
                   source._isWriteDisabled, source._xCode,
                   source._accessCode)
        {
            _firmwareValidationCode = firmwareValidationCode;
        }

        internal CublocDeviceInfo(CublocModel model, char firmwareVersion,
                                  bool isWriteDisabled, ushort xCode,
                                  ushort accessCode)
        {
            _model = model;
            _firmwareVersion = firmwareVersion;
            _isWriteDisabled = isWriteDisabled;
            _xCode = xCode;
            _accessCode = accessCode;
            _firmwareValidationCode = 0U;
        }

        public CublocModel Model { get { return _model; } }
        /// <summary>
        /// Compared with &lt; and &gt; against letters to choose the reset method and whether the
        /// write-disable query is asked.
        /// </summary>
        internal char Version { get { return _firmwareVersion; } }

        internal ushort XCode { get { return _xCode; } }
        internal ushort AccessCode { get { return _accessCode; } }

        public bool IsWriteDisabled { get { return _isWriteDisabled; } }
        public uint FirmwareValidationCode { get { return _firmwareValidationCode; } }
    }
}
