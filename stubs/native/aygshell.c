/* Stand-in for Windows Mobile's aygshell.dll: SHFullScreen is a plain success on this host. */
#include <stdint.h>

int SHFullScreen(void *window, uint32_t state) { return 1; }
