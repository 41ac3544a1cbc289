using System;
using System.IO.Ports;

namespace USBreezeViewer
{
    public class DrsCamera
    {

        //IMPORTANT: Microsoft .NET SerialPort will throw an error due to 921600 BAUD rate limitations with .NET and their UART emulator
        // See: https://support.microsoft.com/en-us/topic/update-for-net-framework-serialport-bug-fix-4925368e-f26f-638a-1102-2dc6bcd0922d

        public enum CommandID : byte
        {
            GetSystemVersion = 0x7,	//This returns the FLIR version
            GetTCompStatus = 0x10,	//This one is interesting
            SetAutomaticCalibrationPeriod = 0x12,	//This one sets the frame interval for performing a calibration
            GetAutomaticCalibrationPeriod = 0x13,	//This returns the calibration interval
            SetImageContrastEnhancementStrength = 0x1E,
            SetImageContrastEnhancement = 0x23,
            SetAgcMode = 0x2A,	//This one SUPPOSEDLY sets the image processing mode, but it doesn't seem to work this way.  Use SET_MANUAL_AGC_GAIN, SET_MANUAL_AGC_LEVEL, SET_AGC_TUNING
            DoFieldCalibrate = 0x27,	//This one actually performs a Field Calibrate!
            SetBlackHotPolarity = 0x28,	//Don't know if this one works
            SetWhiteHotPolarity = 0x29,	//Don't know if this one works
            SetManualAgcGain = 0x32,	//Don't know if this one works
            SetManualAgcLevel = 0x33,	//Don't know if this one works
            SetShutter = 0x81, 
            SetAgcGainBias = 0x82,
            SetAgcLevelBias = 0x83,
            SetZoom = 0xA4, 
            SetAutomaticCalibration = 0xAC,	//This one disables/enables auto-calibration.  I don't believe the original code actually utilizes this command
            NonVolatileParameterSet = 0xB0,
            NonVolatileParameterGet = 0xB5,
            SuperFrameImageDataSelect = 0xC3,//An image selection command "nuc table data"
            SetColorization = 0xCC,
            SetPalletSelection = 0xCD,
            DigitalVideoMuxSelect = 0xD7,//Sets the video output
        }

        private SerialPort _port;

        public DrsCamera(string portName)
        {
            _port = new SerialPort(portName, 921600);
        }

        /// <summary>
        /// Any failure to open the port is reported as false rather than thrown.
        /// </summary>
        public bool Connect()
        {
            try
            {
                _port.Open();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public void Disconnect()
        {
            try
            {
                _port.Close();
            }
            catch (Exception)
            {
                Console.WriteLine();
                throw;
            }
        }

        public void DoFFC(bool withShutter)
        {
            // Only the parameter differs between the shuttered and shutterless calibration.
            ushort parameter = (ushort)(withShutter ? 3 : 4);
            SendPacket((byte)CommandID.DoFieldCalibrate, parameter);
        }


        private void SendPacket(byte commandId, ushort parameter)
        {
            ushort[] parameters = { parameter };
            byte[] packet = CreateDrsPacket(commandId, parameters);
            _port.Write(packet, 0, packet.Length);
        }

        private void SendPacket(byte commandId, ushort[] parameters)
        {
            byte[] packet = CreateDrsPacket(commandId, parameters);
            _port.Write(packet, 0, packet.Length);
        }

        /// <summary>
        /// The packet is 0x01, the command, the payload length in bytes, the parameters, then a
        /// checksum. With two parameters that is 3 + 4 + 1 = 8 bytes.
        /// </summary>
        private byte[] CreateDrsPacket(byte commandId, ushort[] parameters)
        {
            byte[] buffer = new byte[(parameters.Length * 2) + 4];

            int bufferCounter = 0;
            buffer[bufferCounter++] = 0x01;
            buffer[bufferCounter++] = commandId;
            buffer[bufferCounter++] = (byte)(parameters.Length * 2);
            foreach (ushort parameter in parameters)
            {
                byte[] parameterBytes = BitConverter.GetBytes(parameter);
                // For example, 0x0102 is sent as 01 02.
                buffer[bufferCounter++] = parameterBytes[1];    //These are backwards,
                buffer[bufferCounter++] = parameterBytes[0];    //Most Significant Byte first
            }
            // The checksum goes into the last byte, which ComputeChecksum excludes from its sum.
            buffer[bufferCounter] = ComputeChecksum(buffer);
            return buffer;
        }

        /// <summary>
        /// This returns the negated byte sum, so all packet bytes including the checksum add to 0
        /// mod 256. For DoFFC(true), 01 27 02 00 03 sums to 0x2D, giving 0xD3.
        /// </summary>
        private byte ComputeChecksum(byte[] buffer)
        {
            byte sum = 0;
            for(int i = 0; i < buffer.Length-1; i++)
            {
                sum -= buffer[i];
            }
            return sum;
        }

        //	This following command changes a parameter identified by the parameter ID.
        //	The length of the parameter (destination variable) must match the length of the parameter
        //	ID being written.
        //	Success acknowledge and failure nacknowledge are returned to the host to indicate success or
        //	failure of the attempt. Failures could result from an incorrect parameter ID
        //	or a checksum error, for example.
        public void SetNonvolatileParameter(ushort id, ushort value)
        {
            // This sends a 4-byte payload: the ID followed by the value.
            ushort[] parms = { id, value };     // Want to set non-volatile parameter and value
            SendPacket((byte)CommandID.NonVolatileParameterSet, parms);
        }

        /**
        * Reads a nonvolatile parameter from the camera
        */
        public int ReadNonVolatile(ushort paramId, int retry = 0)
        {
            if (retry > 5)  //Prevent infinite loop when device is not communicating
            {
                return -2;
            }
            ushort[] parms = { paramId };
            byte[] frame = CreateDrsPacket((byte)CommandID.NonVolatileParameterGet, parms);
            // Stale bytes are discarded first so an earlier reply is not parsed as this one.
            _port.ReadExisting();
            _port.Write(frame, 0, frame.Length);
            // A camera that sends no full reply within half a second is asked again.
            for (var wait = 0; _port.BytesToRead < 6; wait++)
            {
                if (wait == 10) return ReadNonVolatile(paramId, ++retry);
                System.Threading.Thread.Sleep(50);
            }
            byte[] response;
            while (true)
            {
                response = new byte[256];
                int count;
                try
                {
                    _port.ReadTimeout = 100;    //Hangs here
                    count = _port.Read(response, 0, _port.BytesToRead);
                }
                catch
                {
                    // A read timeout restarts the whole request with the retry count raised.
                    return ReadNonVolatile(paramId, ++retry);
                }
                // Nothing more arrived after a reply that held neither marker, so the request is
                // sent again.
                if (count == 0)
                {
                    return ReadNonVolatile(paramId, ++retry);
                }
                if (count >= 6)
                {
                    for (int i = 0; i < count; i++)
                    {
                        // Only a 0x01 followed by 0x45 yields a value, and any other byte pair is
                        // skipped.
                        if (response[i] == 0x01)
                        {
                            //Take care to look forward so incidental 0x01 bytes aren't evaluated
                            if (i + 5 < count && response[i + 1] == 0x45)
                            {
                                // The value is sent high byte first. Bytes 0x12 0x34 give 0x1234,
                                // which is 4660.
                                return Convert.ToUInt16(response[i + 4] | (response[i + 3] << 8));    //Give me some reinterpret_cast
                            }
                            else if (response[i + 1] == 0x04)
                            {
                                return -1;
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(100);
            }
        }
    }
}
