/*
 * Holds one file's name and size, taken from a File_Data or passed in directly, with an empty
 * measurement collection and empty raw-text and path strings.
 */
using System;
using System.Net.Sockets;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;
using OxyPlot;

namespace Controller_Win
{
	public class F9xFile
	{
		public ObservableCollection<SingleMeasurement> measures;
		public string raw = "";
		public string path = "";

        public F9xFile(File_Data i)
        {
			measures = new ObservableCollection<SingleMeasurement>();
			// String.Copy makes a new string instance, so Name does not share a reference with the
			// source's Name.
			this.Name = String.Copy(i.Name);
			this.Size = i.Size;
		}

        public F9xFile(string name,int size)
        {
            measures = new ObservableCollection<SingleMeasurement>();
            this.Name = String.Copy(name);
            this.Size = size;
        }

		public string Name { get; set; }
		public int Size { get; set; }
    }
}
