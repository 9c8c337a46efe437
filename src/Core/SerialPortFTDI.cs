using System;
using System.Collections.Generic;
using System.Linq;
using BriraDex.Power.Protocol.Core.Helpers;
using FTD2XX_NET;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace BriraDex.Power.Protocol.Core
{
    /// <summary>
    /// This object allows the user  reference the FTDI serialport if they want do.
    /// The FTDI port object is more refined in that it uses the USB as the indentifier and not the port name.
    /// Since the FTDI as a USB device,  it means that you can have multiple devices attached to a FTDI port - not so good if you want to controll them individually.
    /// So This class picks the device by its Windows comport name - and all your calls are done using that name.
    /// </summary>

    public class SerialPortFTDI : IDisposable
    {
        /// <summary>
        /// Signals to the Port reader task to stop reading port
        /// </summary>
        private CancellationTokenSource _RxTask_cancellationTokenSource;

        /// <summary>
        /// The reader thread cancel token - signals if its time to close
        /// </summary>
        private CancellationToken _RxTask_cancel_token;

        /// <summary>
        /// The FTDI DDL handle
        /// </summary>
        private FTDI _ftdi;
        
        /// <summary>
        /// Signals us if the FDTI has data is there is some there - does not work in all drivers
        /// </summary>
        private AutoResetEvent fdtiRxvdDataEvent;
        /// <summary>
        /// the given baudate for the ftdi port
        /// </summary>
        int baudrate = 115200;
        /// <summary>
        /// The real port name of this port
        /// </summary>
        COMS_PORTS this_port = new COMS_PORTS("", "", "");

        public event Action MessageReceived;
        public event Action<string> PortMessageDebug;
        public event Action DisconnectEvent;

        public SerialPortFTDI()
        {
            _ftdi = new FTDI();
            _ftdi.FtdiDebugMessage += onDebugMessage;
            fdtiRxvdDataEvent = new AutoResetEvent(false);
            _RxTask_cancellationTokenSource= new CancellationTokenSource();
        }
        /// <summary>
        /// When the FTDI dll callsback on us
        /// </summary>
        /// <param name="dbg"></param>
        void onDebugMessage(string dbg)
        {
            if (PortMessageDebug != null)
                PortMessageDebug(">FTDI:" + PortName + ":" + dbg);

        }

        /// <summary>
        /// Do we have the FTDI port open
        /// </summary>
        public bool IsOpen { get { return _ftdi.IsOpen; } }


        /// <summary>
        /// Stupid stupid.. whats the point of the serial port class if it don't support the standard properties
        /// </summary>
        public int BaudRate
        {
            get { return baudrate; }
            set { baudrate = value; }
        }

        /// <summary>
        /// OMG, Stupid Stupid Stupid, Windows Port Name is the ID we use to show the user whats going on - why use the stupid serial numbers
        /// when the serial number is only know unit you call them
        /// </summary>
        public string PortName
        {
            get { return this_port.Name; }
            set { this_port.Name = value; }
        }

        /// <summary>
        /// Builds a list of free FTDI devices with their Windows port name, type and serial number,
        /// so a device can be found by port name and then opened by serial number.
        /// </summary>
        private static COMS_PORTS[] GetFtdiSerialnumbers()
        {
            FTDI new_ftdi = new FTDI();
            List<COMS_PORTS> com_ports = new List<COMS_PORTS>();
            uint ftdi_device_count = 0;
            // Determine the number of FTDI devices connected to the machine
            if (new_ftdi.GetNumberOfDevices(ref ftdi_device_count) == FTDI.FT_STATUS.FT_OK)
            {
                if (ftdi_device_count > 0)
                {
                    // Allocate storage for device info list
                    FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdi_device_count + 1];

                    // Populate our device list
                    if (new_ftdi.GetDeviceList(ftdiDeviceList) == FTDI.FT_STATUS.FT_OK)
                    {
                        for (uint i = 0; i < ftdi_device_count; i++)
                        {
                            // is our info data node valid
                            if (ftdiDeviceList[i] != null)
                            {
                                bool in_use = false;
                                // Bit 0 of the device flags marks a device already opened
                                // elsewhere; such devices are skipped because opening them here to
                                // read the port name would fail or disturb the owner.
                                if (Convert.ToBoolean(ftdiDeviceList[i].Flags & 0x01)) // is it already in use
                                    in_use = true;

                                if (!in_use)
                                {
                                    // Each free device is opened briefly only to read its Windows
                                    // port name, then closed again, so the scan leaves every
                                    // device closed.
                                    new_ftdi.OpenByIndex(i);
                                    string com_name;
                                    new_ftdi.GetCOMPort(out com_name);
                                    new_ftdi.Close();
                                    com_ports.Add(new COMS_PORTS(com_name, ftdiDeviceList[i].Type.ToString(), ftdiDeviceList[i].SerialNumber));
                                }
                            }
                        }
                    }
                }
            }
            // Sorting by name and then by length aims at an order like COM3, COM9, COM10 rather
            // than plain string order, which puts COM10 before COM3.
            com_ports.Sort((s1, s2) => s1.Name.CompareTo(s2.Name));
            // The second sort is a stable-order sort only by length, so shorter names come first;
            // List.Sort is not stable, so ties in length keep no guaranteed alphabetical order
            // from the first sort.
            com_ports.Sort((s1, s2) => s1.Name.Length.CompareTo(s2.Name.Length));
            new_ftdi.Dispose();
            return com_ports.ToArray();
        }


        /// <summary>
        /// open the port, all the rest of the configuration stuff is just taken care of 
        /// look down in the open function - we will set baud rate, ect
        /// </summary>
        public void Open()
        {
            // The port name is matched against the current device scan each time, so a device that
            // is in use or unplugged is silently not opened.
            COMS_PORTS[] ftdi_ports = GetFtdiSerialnumbers();
            foreach (var port in ftdi_ports)
            {
                if (this_port.Name == port.Name)
                {
                    onDebugMessage("Open " + this_port.Name);
                    lock (_ftdi)
                    {

                        // The device is opened by serial number because that is the identifier the
                        // FTDI driver addresses; the port name only selects which serial number to
                        // use. A device whose configuration fails is closed again.
                        if (!OpenBySerialNumber(port.Serial))
                            _ftdi.Close();
                        if (_ftdi.IsOpen)
                        {
                            uint junk_count = 0;
                            // A CR LF is written as soon as the port opens; the written count is
                            // ignored.
                            _ftdi.Write("\r\n", 2, ref junk_count);
                            // A token source that was cancelled by an earlier Close cannot be
                            // reset, so a new one is made before starting the reader task again.
                            if (_RxTask_cancellationTokenSource.IsCancellationRequested)
                                _RxTask_cancellationTokenSource = new CancellationTokenSource();
                            _RxTask_cancel_token = _RxTask_cancellationTokenSource.Token;
                            Task.Run(() =>
                            {
                                SignalDataRxved();
                            }, _RxTask_cancellationTokenSource.Token);
                            break;
                        }
                        else
                            onDebugMessage("We have opened the FTDI port, but the _ftdi. IsOpen as false. Receive not enabled");
                    }
                    // Only the first device with a matching name is used, whether or not opening
                    // it succeeded.
                    break;
                }
            }
        }


        private bool OpenBySerialNumber(string serialnumber)
        {
            var ftStatus = FTDI.FT_STATUS.FT_OK;
            // Open first device in our list by serial number
            if (serialnumber != "")
            {
                try
                {
                    // Status codes are OR-ed together so the result is FT_OK only if every step
                    // returned FT_OK; the specific failing code may be lost by the combining.
                    ftStatus |= _ftdi.OpenBySerialNumber(serialnumber);
                    if (_ftdi.IsOpen)
                    {
                        ftStatus |= _ftdi.SetBaudRate(Convert.ToUInt32(BaudRate));
                        ftStatus |= _ftdi.SetDataCharacteristics(8, 0, 0);
                        ftStatus |= _ftdi.SetFlowControl(0, 0, 0);
                        // Read timeout of 200 ms and no write timeout.
                        ftStatus |= _ftdi.SetTimeouts(200, 0);
                        // The receive event is signalled on incoming characters and drives the
                        // wait in SignalDataRxved.
                        ftStatus |= _ftdi.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR,
                            fdtiRxvdDataEvent);
                        ftStatus |= _ftdi.SetLatency(16);
                        // Sets 10 (line feed) as the event character and enables it.
                        ftStatus |= _ftdi.SetCharacters(10, true, 0, false);
                    }
                }
                catch (Exception e)
                {
                    onDebugMessage("Call to FTDI DLL caused an exception:" + e.Message);
                }
            }
            return ftStatus == FTDI.FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Close the FTDI port, we need this to react if we have stopped being connected to the FTDI port
        /// </summary>
        public void Close()
        {
            // Cancellation happens after the handle is closed, so the reader loop sees either
            // IsOpen false or the token and ends, raising DisconnectEvent.
            if (_ftdi.IsOpen)
            {
                lock (_ftdi)
                {
                    _ftdi.Close();
                }
                _RxTask_cancellationTokenSource.Cancel();
            }
        }


        /// <summary>
        /// From the example in .Net FTDI
        /// </summary>
        private void SignalDataRxved()
        {
            FTDI.FT_STATUS ftStatus;
            uint rxcharactor_counter = 0, event_status = 0;
            while (_ftdi.IsOpen && !_RxTask_cancel_token.IsCancellationRequested)
            {
                // Waiting with a 100 ms limit keeps the loop checking for cancellation and
                // unplugging even when the receive event never fires on some drivers.
                if (fdtiRxvdDataEvent.WaitOne(100))
                {
                    ftStatus = _ftdi.GetRxBytesAvailable(ref rxcharactor_counter);
                    if ((ftStatus == FTDI.FT_STATUS.FT_OK) && (rxcharactor_counter > 0))
                    {
                        if (MessageReceived != null)
                            MessageReceived();
                    }
                }
                else // event timeout 100ms
                {
                    // FT_GetEventStatus can hang the ?UI? ?message pump? ...need to be a NON blocking call.
                    ftStatus = _ftdi.GetEventType(ref event_status);
                    // FT_IO_ERROR ends the loop and raises DisconnectEvent, since the device has
                    // been unplugged or has locked.
                    if (ftStatus == FTDI.FT_STATUS.FT_IO_ERROR)
                    {
                        onDebugMessage("RX:FT_IO_ERROR:The USB port has been unplugged or has locked");
                        break;
                    }
                    else if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        onDebugMessage("RX:" + ftStatus.ToString());
                    }
                }
            }
            onDebugMessage("Exitied FTDI ReadData() thread as the port is no longer open");
            DisconnectEvent?.Invoke();
        }

        /// <summary>
        /// An attempt to support the way the serial port writes data
        /// Note: If the float number look like 934560.3999177, its because the write fragmented
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public uint DataWritesFtdi(byte[] buffer, int offset, int count)
        {
            // Returns the number of bytes the driver reports written, which can be less than
            // count; 0 when the port is closed or the write throws.
            uint t = 0;
            lock (_ftdi)
            {
                if (_ftdi.IsOpen)
                {
                    try
                    {
                        byte[] data = buffer;
                        // A copy is made only for a nonzero offset because the driver write always
                        // starts at index 0 of the array.
                        if (offset > 0)
                        {
                            data = new byte[count];
                            System.Buffer.BlockCopy(buffer, offset, data, 0, count);
                        }
                        FTDI.FT_STATUS result = _ftdi.Write(data, count, ref t);
                        if (result != FTDI.FT_STATUS.FT_OK)
                        {
                            if (result == FTDI.FT_STATUS.FT_IO_ERROR)
                            {
                                onDebugMessage("TXD:FTDI Write Status ERROR: " + result.ToString() +
                                               ", The USB port has been unplugged or has locked");
                            }
                            else
                                onDebugMessage("FTDI Write Status ERROR:" + result.ToString() + ":" +
                                               System.Text.Encoding.ASCII.GetString(buffer));
                        }
                        else if (t < count)
                            onDebugMessage("FTDI Write Length ERROR: " + result.ToString() + " length " +
                                           buffer.Length.ToString() + " written " + t.ToString() + ":" +
                                           System.Text.Encoding.ASCII.GetString(buffer));
                    }
                    catch (System.Exception vEx)
                    {
                        onDebugMessage("EXCEPTION:Data=" + System.Text.Encoding.ASCII.GetString(buffer) + ":" +
                                       vEx.Message);
                    }
                }
                else
                    onDebugMessage("We can't write if the FTDI port is closed. Message:" +
                                   System.Text.Encoding.ASCII.GetString(buffer));
            }
            return t;

        }

        /// <summary>
        /// This function will only read the data that is avaible, so you need to keep checking until your message is complete
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count_request_to_read"></param>
        /// <returns></returns>
        public uint DataReadFtdi(byte[] buffer, int offset, int count_request_to_read)
        {
            uint nbytes_available = 0, chars_actually_read = 0;
            FTDI.FT_STATUS rc;

            if (_ftdi.GetRxBytesAvailable(ref nbytes_available) == FTDI.FT_STATUS.FT_OK)
            {
                // The request is clipped to the bytes already queued, so this call never waits for
                // more data and can return fewer bytes than asked for.
                if (count_request_to_read > nbytes_available)
                    count_request_to_read = Convert.ToInt32(nbytes_available);
                if (nbytes_available > 0)
                {
                    if (offset == 0)
                    {
                        rc = _ftdi.Read(buffer, Convert.ToUInt32(count_request_to_read), ref chars_actually_read);
                        if (rc == FTDI.FT_STATUS.FT_OK)
                        {
                            if (chars_actually_read != count_request_to_read)
                                onDebugMessage("We did not receive the bytes we asked for... chars_actually_read=" +
                                               chars_actually_read.ToString() + ", count_request_to_read=" +
                                               count_request_to_read.ToString());
                            else if (!_ftdi.IsOpen)
                                onDebugMessage("Message received after port has been closed. Message->" +
                                               System.Text.Encoding.ASCII.GetString(buffer));
                        }
                        else
                            onDebugMessage("FTDI Read failed");
                    }
                    else
                    {
                        // With a nonzero offset the data is read into a temporary buffer and
                        // copied in, because the driver read always fills from index 0.
                        byte[] temp_buffer = new byte[count_request_to_read];
                        rc = _ftdi.Read(temp_buffer, Convert.ToUInt32(count_request_to_read), ref chars_actually_read);
                        if (rc == FTDI.FT_STATUS.FT_OK)
                        {
                            if (chars_actually_read != count_request_to_read)
                                onDebugMessage("Offset:We did not receive the bytes we asked for... chars_actually_read=" +
                                               chars_actually_read.ToString() + ", count_request_to_read=" +
                                               count_request_to_read.ToString());
                            else if (!_ftdi.IsOpen)
                                onDebugMessage("Offset:Message received after port has been closed. Message->" +
                                               System.Text.Encoding.ASCII.GetString(buffer));
                            System.Buffer.BlockCopy(temp_buffer, 0, buffer, offset, Convert.ToInt32(chars_actually_read));
                        }
                        else
                            onDebugMessage("OFFSET FTDI Read failed");
                    }
                }
            }

            return chars_actually_read;
        }

        public void Dispose()
        {
            // Unhooks the debug handler before disposing the driver object so no callbacks reach
            // this instance afterwards.
            _ftdi.FtdiDebugMessage -= onDebugMessage;
            _ftdi.Dispose();
        }
    }
}
