/*
 * An Exception subclass with one fixed message and no other state.
 */
using System;

namespace SynoRel
{
    internal sealed class WvPinHangException : Exception
    {
        public WvPinHangException() : base("ตัวแสดงผลของเกมไม่ตอบ") { }
    }
}
