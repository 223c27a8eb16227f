/* Stand-in for the game's native module game_plugin.dll, for the tests on Linux: a zeroed area
   in .bss (reserved address space, no real memory until written) that covers every offset at
   which the add-on looks for the team table's root and the human managers slot, measured from
   the module's base address as .NET reports it (Process.Modules, BaseAddress: the start of the
   module's first mapping, its ELF headers). The game stand-in (GameMemory.cs) writes its
   database's tables there. Built with gcc as an ELF file named game_plugin.dll. */
#include <stddef.h>

/* The highest offset read is 0x0642ED68 (8 bytes); the area starts a few pages past the base,
   after the headers, code and data, so its size leaves room for those. */
#define AREA_SIZE ((size_t)0x06500000)

static unsigned char area[AREA_SIZE] __attribute__((aligned(4096)));

/* The area's start; its size in *size. The caller checks that the address it writes lies in
   [start, start + size). */
void *game_plugin_area(size_t *size)
{
    if (size != NULL) *size = sizeof area;
    return area;
}
