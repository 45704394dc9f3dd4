/*
 * Defines an unsafe callback signature taking a raw byte buffer, its size, a flag and opaque user
 * data.
 */
using System;
namespace com.garmevan.interop
{
    public class Interop
    {
        public unsafe delegate int PasswordCallBack(byte* b, int size, int rwflag, IntPtr userData);
    }
}
