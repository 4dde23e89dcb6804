/* Stand-in for Windows' shell32.dll under Mono: SeldaVan.App only sets its AppUserModelID, which Linux has no use for. */
int SetCurrentProcessExplicitAppUserModelID(const void *id) { (void)id; return 0; /* S_OK */ }
