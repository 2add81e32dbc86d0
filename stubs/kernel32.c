/* Stand-in for kernel32.dll off Windows: LocalFree, which releases the block CommandLineToArgvW returns. */
#include <stdlib.h>

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
