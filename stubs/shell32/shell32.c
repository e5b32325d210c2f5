/*
 * Stand-in for Windows' shell32.dll, built into libshell32.so beside Installer.exe:
 *   gcc -shared -fPIC -o libshell32.so shell32.c
 * WinMetaServerServer.RefreshDesktop calls SHChangeNotify to tell the shell that file
 * associations changed. There is no Windows shell here to notify, so it does nothing.
 */
void SHChangeNotify(unsigned int eventId, unsigned int flags, const void *item1, const void *item2)
{
}
