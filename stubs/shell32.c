/*
 * Stand-in for the Windows shell32.dll, built as libshell32.so for Mono. There is no Explorer
 * here to reload its file associations, so the change notice does nothing.
 */
void SHChangeNotify(long eventId, unsigned int flags, const void *item1, const void *item2)
{
    (void)eventId; (void)flags; (void)item1; (void)item2;
}
