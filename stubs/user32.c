/* Stand-in for the two user32.dll calls of MELMENEX.rcp.RCPImage: there are no cursor files
   here, so no cursor is ever loaded or set. Built into libuser32.dll.so, Mono's name for user32.dll. */
int LoadCursorFromFile(const char *file)
{
	return 0;
}

int SetCursor(int cursor)
{
	return 0;
}
