// Stand-in for FTDI's D2XX driver API (namespace FastFtd2xx), which cannot be had here. Its
// adapters are the ones that the FTDI_COM_DEVICES and FTDI_DIRECT_DEVICES settings list (see
// FtdiSettings.cs); only the members that the program calls are here.
using Stubs;

namespace FastFtd2xx
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
        }

        private string _openSerialNumber;
        private string _openTty;
        private bool _openIsComPort;

        public FT_STATUS GetNumberOfDevices(ref uint numberOfDevices)
        {
            numberOfDevices = (uint)FtdiSettings.SerialNumbers().Count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Fills the list with one node per adapter, as many as it has room for.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] deviceList)
        {
            var serialNumbers = FtdiSettings.SerialNumbers();
            for (var i = 0; i < deviceList.Length && i < serialNumbers.Count; i++)
            {
                deviceList[i] = new FT_DEVICE_INFO_NODE { SerialNumber = serialNumbers[i] };
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Fails for an adapter that is not listed, or whose TTY does not exist.
        /// </summary>
        public FT_STATUS OpenBySerialNumber(string serialNumber)
        {
            if (!FtdiSettings.TryGetTty(serialNumber, out _openTty, out _openIsComPort))
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            _openSerialNumber = serialNumber;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Gives the open adapter's COM port: its TTY, or an empty string for a D2XX-only adapter.
        /// </summary>
        public FT_STATUS GetCOMPort(out string comPort)
        {
            comPort = string.Empty;
            if (_openSerialNumber == null)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            if (_openIsComPort)
            {
                comPort = _openTty;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            _openSerialNumber = null;
            _openTty = null;
            return FT_STATUS.FT_OK;
        }
    }
}
