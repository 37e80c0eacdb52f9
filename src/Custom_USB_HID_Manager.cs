/*
 * Finds HID devices with a given vendor and product id and drops any whose device path is already
 * in the list. Of the rest, it keeps only those whose Init succeeds; devices that fail Init stay
 * out and are tried again on the next scan.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Scans for USB HID devices with the given vendor and product id.
/// </summary>
public class Custom_USB_HID_Manager
{
    public List<F9xHidDevice> HidDeviceList; 
    HidDeviceLoader loader = new HidDeviceLoader();
    public int new_dev_count = 0;
    public Custom_USB_HID_Manager()
    {
        HidDeviceList = new List<F9xHidDevice>(); 
    }
    public void scan(int vendorID, int productID)
    {
        List<F9xHidDevice> found_list = loader.GetDevices(vendorID, productID).Select(x => new F9xHidDevice(x)).ToList();
        if(found_list.Count > 0)
        {
            foreach (F9xHidDevice device in HidDeviceList)
            {
                // Runs backwards so RemoveAt does not shift entries still to be checked.
                for (int i = found_list.Count - 1; i >= 0; i--)
                {
                    if (found_list[i].device.DevicePath.Equals(device.device.DevicePath))
                    {
                        found_list.RemoveAt(i);
                    }
                }
            }
            foreach (F9xHidDevice device in found_list)
            {
                if(device.Init())
                {
                    HidDeviceList.Add(device);
                    new_dev_count = new_dev_count + 1;
                }
            }
        }
    }
}
