/*
 * Static table that maps each CublocModel to the three-character code the device returns when
 * identified, and maps codes back to devices. The static constructor builds the model table first,
 * then indexes each primary code and each alternate code, so CB280 and CB290 can each be found
 * under two codes. Dictionary.Add throws on a duplicate model or code, which would make the type
 * initializer fail on first use of Device.
 */
using System.Collections.Generic;

namespace Elvelio.Cubloc.Download
{
    class Device
    {
        /// <summary>
        /// Holds an entry for each of the 14 CublocModel members, so a ByModel lookup succeeds for
        /// any enum value.
        /// </summary>
        readonly static Dictionary<CublocModel, Device> _byModel;
        /// <summary>
        /// 16 keys: one per model plus the two alternates.
        /// </summary>
        readonly static Dictionary<string, Device> _byQueryCode;

        readonly CublocModel _model;
        readonly string _queryCode;
        readonly string _alternateQueryCode;

        static Device()
        {
            _byModel = new Dictionary<CublocModel, Device>();
            _byQueryCode = new Dictionary<string, Device>();

            Device device;

            device = new Device(CublocModel.CB210, "210");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.CB220, "220");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.CB280, "280", "333");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.CB290, "290", "29B");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.CB320, "320");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.CB380, "380");
            _byModel.Add(device.Model, device);

            // CB400 answers with 93A rather than digits from its name.
            device = new Device(CublocModel.CB400, "93A");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.CB405, "405");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.CT1700, "T17");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.CT1820, "T18");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.MSB764, "764");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.TPC91A, "91A");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.TPC92A, "92A");
            _byModel.Add(device.Model, device);

            device = new Device(CublocModel.TPCFXX, "FXX");
            _byModel.Add(device.Model, device);
            // Codes are indexed only after every model exists; a code colliding with another
            // model's code throws here.
            foreach (Device d in _byModel.Values)
            {
                _byQueryCode.Add(d._queryCode, d);
                if (d._alternateQueryCode != null)
                    _byQueryCode.Add(d._alternateQueryCode, d);
            }
        }

        public static IDictionary<string, Device> ByQueryCode { get { return _byQueryCode; } }
        public static IDictionary<CublocModel, Device> ByModel { get { return _byModel; } }

        /// <summary>
        /// The alternate code stays null, and the indexing loop skips null codes.
        /// </summary>
        private Device(CublocModel model, string queryCode)
        {
            _model = model;
            _queryCode = queryCode;
            _alternateQueryCode = null;
        }

        private Device(CublocModel model, string queryCode,
                       string alternateQueryCode)
            :this(model, queryCode)
        {
            _alternateQueryCode = alternateQueryCode;
        }

        public CublocModel Model { get { return _model; } }
        public string QueryCode { get { return _queryCode; } }
        public string AlternateQueryCode { get { return _alternateQueryCode; } }
    }
}
