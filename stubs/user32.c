/* Stand-in for the Windows message box (user32.dll), which does not exist here: it prints the title
   and text and answers OK. Built as user32.dll.so by stubs/jallanix. */
#include "utf16.h"

#define IDOK 1

int MessageBoxW(void *window, const uint16_t *text, const uint16_t *title, unsigned type)
{
    (void)window;
    printf("[message box 0x%x] ", type);
    print_utf16(title);
    printf("\n");
    print_utf16(text);
    printf("\n");
    fflush(stdout);
    return IDOK;
}
