/* Stand-in for kernel32's SetComputerNameEx, preloaded with LD_PRELOAD under Mono:
 * writes the name and a newline to the file computername in the working directory. */
#include <stdio.h>

/* 成功时返回非零，无法写入文件时返回 0. */
int SetComputerNameEx(int type, const char *name)
{
    FILE *file = fopen("computername", "w");
    if (file == NULL)
    {
        return 0;
    }
    int written = fprintf(file, "%s\n", name) >= 0;
    return fclose(file) == 0 && written;
}
