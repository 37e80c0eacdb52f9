/*
 * Finds serial devices by probing each port that is neither blacklisted nor already listed. Each
 * port is opened at 115200 baud with 8 data bits, no parity and one stop bit, then sent a
 * checksummed ping. The port stays open inside a new device object only when the reply line
 * contains OK. Ports that fail or stay silent are closed and get probed again on the next call to
 * scan, while accepted ones are skipped from then on by the port-name check.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Controller_Win;

/// <summary>
/// Scans the serial ports for devices that answer a ping.
/// </summary>
public class Custom_SerialPort_Manager
{
    public List<F9xSerialPortDevice>  SerialDeviceList; 
    public int new_dev_count = 0;
    public List<String> COMdev_blacklist = new List<string>();
    private int rescan_counter = 10;
    public Custom_SerialPort_Manager()
    {
        SerialDeviceList = new List<F9xSerialPortDevice>(); 
    }
    /// <summary>
    /// Matches by exact, case-sensitive port name against the devices already accepted.
    /// </summary>
    private bool isEnlisted(String port)
    {
        foreach(F9xSerialPortDevice D in SerialDeviceList)
        {
            if(D.portname.Equals(port)) return true;
        }
        return false;
    }
    public void scan()
    {
        String[] ports = SerialPort.GetPortNames();
        int i = ports.Length;
        // Walks the port names from last to first; the order only decides which port is probed
        // first.
        while(i > 0)
        {
            if(!COMdev_blacklist.Contains(ports[i-1]))
            {
                if(!isEnlisted(ports[i-1]))
                {
                    SerialPort dev = new SerialPort(ports[i-1],115200,Parity.None, 8 ,StopBits.One);
                    try
                    {
                        dev.Open();

                        dev.WriteTimeout = 1000;
                        dev.ReadTimeout = 2000;
                        String response = "";
                        String ping = "@ping\n";
                        ping = ControllerClient.packetAddChecksum(ping);
                        dev.Write(ping);
                        // ReadLine returns at the port's newline or throws a TimeoutException
                        // after 2000 ms; that exception lands in the general catch below, which
                        // closes the port.
                        response = dev.ReadLine();
                        if(response.Contains("OK"))
                        {
                            SerialDeviceList.Add(new F9xSerialPortDevice(dev));
                            new_dev_count = new_dev_count + 1;
                        }
                        else
                        {
                            dev.Close();
                        }
                    }
                    catch(System.IO.IOException)
                    {
                        dev.Close();
                    }
                    catch(Exception)
                    {
                        dev.Close();
                    }
                }
            }
            i--;
        }
    }
}
