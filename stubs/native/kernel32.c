/* Stand-in for kernel32.dll on a machine without Windows: tokens from the advapi32 stand-in are
   account ids, so closing one frees nothing. */
long CloseHandle(void *handle)
{
    return 1;
}
