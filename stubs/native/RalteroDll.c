/* Stand-in for RalteroDll.dll, the native helper that turns Internet Connection Sharing on or
 * off between two connections by name; built into libRalteroDll.so. Sharing exists only on
 * Windows, so both exports do nothing and return -1, a code that reports no sharing set. The
 * names come as UTF-16 strings. */
int OpenICSNative(const unsigned short *publicNet, const unsigned short *privateNet)
{
    (void)publicNet;
    (void)privateNet;
    return -1;
}

int CloseICSNative(const unsigned short *publicNet, const unsigned short *privateNet)
{
    (void)publicNet;
    (void)privateNet;
    return -1;
}
