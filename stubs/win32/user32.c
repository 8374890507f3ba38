/* Stand-in for user32.dll off Windows: the one call SynoRel makes (Guard.Run), answered for Linux.
   Built beside SynoRel.exe as libuser32.so, where Mono looks for "user32.dll". */

#define SM_SHUTTINGDOWN 0x2000

/* A Linux session is never in the middle of a Windows shutdown. */
int GetSystemMetrics(int index)
{
    (void)index;
    return 0;
}
