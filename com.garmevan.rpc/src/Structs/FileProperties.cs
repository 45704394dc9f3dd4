/*
 * Holds a file's date, name and size; comparisons order values by name alone.
 */
using System;

namespace com.garmevan.rpc.Structs
{
    public struct FileProperties : IComparable<FileProperties>
    {
        public DateTime date;
        public string name;
        public int size;

        public int CompareTo(FileProperties other)
        {
            return this.name.CompareTo(other.name);
        }
    }
    
}
