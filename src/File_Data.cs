/*
 * Plain data holder pairing a name with an integer size.
 */
using System.Windows;

namespace Controller_Win
{
    public class File_Data
    {
        public string Name { get; set; }
        public int Size { get; set; }
    }
}
