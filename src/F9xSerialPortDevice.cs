/*
 * Two transports carry the same line-based device protocol: F9xSerialPortDevice uses a SerialPort
 * and F9xHidDevice uses a HidSharp HID stream. A frame is '@', a payload, '?', a one-char XOR
 * checksum and '\n'; parsePacket validates a frame and returns the payload plus '\n'. Data comes
 * in through blocking receive calls or through a self-restarting BeginRead chain started by
 * receiveAsync. Valid payloads go into the ConcurrentQueue buffer, which the asynchronous
 * callbacks fill from another thread, and read failures are reported through RaiseSerialError or
 * Raisehiderror.
 */
using System;
using HidSharp;
using System.Collections.Concurrent;
using System.Text;
using System.IO.Ports;

public class F9xSerialPortDevice
{
    private SerialPort device;
    public ConcurrentQueue<string> buffer = new ConcurrentQueue<string>();
    /// <summary>
    /// Holds received text that does not yet end with '\n'; it is reset whenever receiveAsync
    /// starts a new read chain.
    /// </summary>
    private string temp_buf = "";
    /// <summary>
    /// ISO-8859-1 maps each byte to exactly one char, so checksum bytes above 0x7F survive decoding
    /// unchanged.
    /// </summary>
    private Encoding enc = Encoding.GetEncoding("ISO-8859-1");
    public delegate void serialError();
    public event serialError RaiseSerialError;
    public string portname;
    AsyncCallback callback = null;
    byte[] buf_async = new byte[1024];
    

    public F9xSerialPortDevice(SerialPort port)
    {
        device = port;

        portname = port.PortName;
    }

    public void close()
    {
        device.Close();
    }

    public void send (string packet)
    {
        try
        {
            device.Write(packet);
        }
        catch (Exception ex)
        {
            throw ex;
        }             
    }

    private string parsePacket(string packet)
    {
        int len = packet.Length;
        // The shortest frame is '@', one payload char, '?', the checksum and '\n', which is five
        // chars.
        if (len < 5) return null;
        else
        {
            if (packet[len - 1] == '\n' && packet[len - 3] == '?' && packet[0] == '@')
            {
                string stIn = packet.Substring(1, len - 4);
                // Example: "@A?A\n" has len 5, so stIn is "A", its checksum is 'A', packet[3] is
                // 'A', and "A\n" is returned. A checksum of 10 or 0 is sent as '*' instead,
                // because a literal '\n' would end the line early and a NUL is stripped before
                // parsing.
                byte cs = checksum(stIn, len - 4);
                if ((cs == packet[len - 2]) || ((cs == 10 || cs == 0) && packet[len - 2] == '*')) return stIn + '\n';
            }
            return null;
        }
    }

    public void receive (int timeout)
    {
        device.ReadTimeout = timeout;
        try
        {
            // ReadLine blocks up to the timeout and drops the line terminator, so '\n' is appended
            // again before parsing; a frame that fails validation is dropped silently.
            string str = device.ReadLine();
            if (str != null)
                if (str.Length > 0)
                {
                    str += '\n';
                    str = str.Replace("\0", "");
                    string packet = parsePacket(str);
                    if (packet != null)
                    {
                        buffer.Enqueue(packet);
                    }
                }
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

   //Receive Data Async
   public void receiveAsync()
    {
        // An infinite timeout lets each pending BeginRead wait for data instead of failing while
        // the line is idle.
        device.ReadTimeout = -1;
        temp_buf = "";
        callback = new AsyncCallback(ar =>
        {

            try
            {
                int numberOfBytes = device.BaseStream.EndRead(ar);

                if (numberOfBytes > 0)
                {
                    StringBuilder sb = new StringBuilder(enc.GetString(buf_async, 0, numberOfBytes));
                    sb.Replace("\0", "");
                    temp_buf += sb.ToString();

                    //See if we have a packet completed
                    while (temp_buf.Contains("\n"))
                    {
                        // Example: temp_buf "@A?A\n@B" gives packetLenght 5, so "A\n" is queued
                        // and "@B" stays until a later read completes it.
                        int packetLenght = temp_buf.IndexOf('\n') + 1;
                        string packet = parsePacket(temp_buf.Substring(0, packetLenght));
                        if (packet != null)
                        {
                            buffer.Enqueue(packet);
                        }
                        temp_buf = temp_buf.Substring(packetLenght, temp_buf.Length - packetLenght);
                    }
                    // The next read is issued only after this chunk is handled, so buf_async is
                    // not overwritten while it is decoded. A zero-byte read or an exception raises
                    // RaiseSerialError and ends the chain.
                    device.BaseStream.BeginRead(buf_async, 0, 1024, callback, null);
                }
                else
                {
                    RaiseSerialError();
                }
            }
            catch (Exception)
            {
                // Raised, for example, when the port is closed or the device unplugged while a
                // read is pending.
                RaiseSerialError();
            }
        });
        device.BaseStream.BeginRead(buf_async, 0, 1024, callback, null);
    }

    private byte checksum(string msg, int lenght)
    {
        // XORs the first lenght chars, walking from the end; for example, "AB" gives 0x41 ^ 0x42 =
        // 0x03, and only the low byte of each char counts.
        byte cs = 0;
        while (lenght-- != 0) cs ^= (byte)msg[lenght];
        return cs;
    }
}



public class F9xHidDevice
{
    public HidDevice device;
    public HidStream stream;
    public bool attached = false;
    public ConcurrentQueue<string> buffer = new ConcurrentQueue<string>();
    private string temp_buf = "";
    /// <summary>
    /// Payload chars per HID write; send splits longer strings into chunks of this size.
    /// </summary>
    private const int SEND_LENGTH = 32;
    public delegate void hiderror();
    public event hiderror Raisehiderror;
    public delegate void inQueueUpdated();
    public event inQueueUpdated RaiseInQueueUpdated;

    AsyncCallback callback = null;
    byte[] buf_async = new byte[256];
    private Encoding enc = Encoding.GetEncoding("ISO-8859-1");


    // Constructor
    public F9xHidDevice(HidDevice hidDevice)
    {
        device = hidDevice;
    }


    // Init function
    public bool Init()
    {
        // stream stays null until TryOpen succeeds, so Init must return true before send or
        // receive is used; blocking reads then give up after 500 ms.
        if (device.TryOpen(out stream))
        {
            stream.ReadTimeout = 500;
            return true;
        }
        return false;
    }


    // Get bytes from string
    private byte[] getBytes(string str)
    {
        return System.Text.Encoding.ASCII.GetBytes(str);

    }

    //Send with max lenght
    private void send_max(string packet)
    {
        //Check for correct lenght
        if (packet.Length > SEND_LENGTH) return;

        //Pad data to SEND_LENGTH
        while (packet.Length < SEND_LENGTH)
        {
            packet += " ";
        }
        // The string is padded with spaces to 32 chars, then a leading placeholder is added and
        // overwritten with 0x00 below, giving a 33-byte write whose first byte is zero. Strings
        // longer than 32 are dropped unsent.
        packet = " " + packet;

        //Convert data to bytes
        byte[] bytePacket = getBytes(packet);
        bytePacket[0] = 0x00;

        //Send packet
        try
        {
            stream.Write(bytePacket);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }


    // Send string data to device
    public void send(string packet)
    {
        int packetLen = packet.Length;
        int pos = SEND_LENGTH;
        string sended_packet = packet;

        // A TimeoutException ends sending quietly, and any chunks after it are not sent.
        try {

            // Example: 70 chars go out as 32, then 32, then a final 6 padded to 32. Exactly 32
            // chars skip the loop and are sent once as the remainder.
            while (packetLen > pos)
            {
                send_max(sended_packet.Substring(0, pos));
                sended_packet = sended_packet.Substring(pos);
                packetLen -= pos;
            }

            //Send remaining 
            if (packetLen > 0) send_max(sended_packet);
        }
        catch (TimeoutException)
        {
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }


    // Parse incomming packet
    private string parsePacket(string packet)
    {
        int len = packet.Length;
        if (len < 5) return null;
        else
        {
            if (packet[len-1] =='\n' && packet[len-3] == '?' && packet[0] == '@')
            {
                string stIn = packet.Substring(1, len - 4);
                char cs = checksum(stIn, len-4);
                // Same frame rules and '*' substitution as the serial parser, with the checksum
                // kept as a char.
                if ((cs == packet[len - 2]) || ((cs == '\n' || cs == 0x00) && packet[len - 2] == '*')) return stIn + '\n';
            }
            return null;
        }
        
    }


    // Receive from device
    public void receive(int timeout)
    {
        try
        {
            // Each Read returns one report, which is parsed only if it holds '\n'. The whole
            // report text must form a single frame, since parsePacket checks its first and last
            // chars, and a read timeout leaves buffer unchanged.
            byte[] bytes = stream.Read();
            string str = System.Text.Encoding.ASCII.GetString(bytes);
            if (str != null)
                if (str.Length > 0)
                {
                    str = str.Replace("\0", "");
                    if (str.Contains("\n"))
                    {
                        string packet = parsePacket(str);
                        if (packet != null)
                        {
                            buffer.Enqueue(packet);
                        }
                    }
                }
        }
        catch (TimeoutException)
        {

        }
        catch (Exception ex)
        {
            throw ex;
        }
    }


    // Calculate packet checksum
    // Does not include first char(@) or last char (\n) of packet
    private char checksum(string msg, int lenght)
    {
        char cs = (char)0x00;
        while (lenght-- != 0) cs ^= msg[lenght];
        return cs;
    }

    // Receive packet async
    public void receiveAsync()
    {
        //Set Timeout to infinite
        stream.ReadTimeout = -1;

        // Variable to store temporary data
        this.temp_buf = "";

        callback = new AsyncCallback(ar =>
        {

            try
            {
                int numberOfBytes = stream.EndRead(ar);

                if (numberOfBytes > 0)
                {
                    StringBuilder sb = new StringBuilder(enc.GetString(this.buf_async, 0, numberOfBytes));
                    sb.Replace("\0", "");
                    this.temp_buf += sb.ToString();

                    //See if we have a packet completed
                    while (this.temp_buf.Contains("\n"))
                    {
                        int packetLenght = this.temp_buf.IndexOf('\n') + 1;
                        string packet = parsePacket(this.temp_buf.Substring(0, packetLenght));
                        if (packet != null)
                        {
                            buffer.Enqueue(packet);
                        }
                        this.temp_buf = this.temp_buf.Substring(packetLenght, this.temp_buf.Length - packetLenght);
                    }
                }
                else
                {
                    Raisehiderror();
                }
                // A new read starts after each callback, including one that read zero bytes and
                // raised Raisehiderror. The chain ends only when an exception is thrown inside the
                // callback.
                stream.BeginRead(this.buf_async, 0, 256, callback, null);
            }
            catch (Exception)
            {

                Raisehiderror();
            }
        });
        stream.BeginRead(this.buf_async, 0, 256, callback, null);
    }


}
