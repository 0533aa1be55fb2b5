/* Stand-in for the native connection manager (ReceiverShim.dll): CCMICALaunch checks that the
 * SDK path exists, reads the ICA file and checks that it names a server address, prints the
 * session it would start and returns 0; otherwise a code that LaunchErrorHandler knows.
 * Strings arrive as UTF-16, as the project marshals them (LPWStr). */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

enum { OPERATION_SUCCESS = 0, INVALID_PARAM = 1, CCM_LOAD_FAILED = 3, UTF8_CONV_FAILED = 4 };
enum { ICA_FILE_UNREADABLE = 65535, ICA_NO_SERVER_ADDRESS = 65534 };

/* UTF-16 to UTF-8; returns 0 on a lone surrogate or when out does not hold the text. */
static int to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c <= 0xDBFF) {
            if (in[1] < 0xDC00 || in[1] > 0xDFFF) return 0;
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        } else if (c >= 0xDC00 && c <= 0xDFFF) {
            return 0;
        }
        int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (n + len >= size) return 0;
        if (len == 1) { out[n++] = (char)c; continue; }
        static const unsigned char lead[] = { 0, 0, 0xC0, 0xE0, 0xF0 };
        for (int i = len - 1; i > 0; i--) out[n + i] = (char)(0x80 | (c & 0x3F)), c >>= 6;
        out[n] = (char)(lead[len] | c);
        n += len;
    }
    out[n] = 0;
    return 1;
}

int CCMICALaunch(const uint16_t *sdkPath, const uint16_t *icaFilePath, const uint16_t *cmdLine, const uint16_t *url)
{
    char sdk[4096], ica[4096], line[4096], address[1024] = "", program[1024] = "";
    if (!sdkPath || !icaFilePath || !*icaFilePath) return INVALID_PARAM;
    if (!to_utf8(sdkPath, sdk, sizeof sdk) || !to_utf8(icaFilePath, ica, sizeof ica)) return UTF8_CONV_FAILED;
    if (access(sdk, F_OK) != 0) return CCM_LOAD_FAILED;

    FILE *file = fopen(ica, "r");
    if (!file) return ICA_FILE_UNREADABLE;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (strncasecmp(line, "Address=", 8) == 0 && !*address) snprintf(address, sizeof address, "%s", line + 8);
        if (strncasecmp(line, "InitialProgram=", 15) == 0 && !*program) snprintf(program, sizeof program, "%s", line + 15);
    }
    fclose(file);
    if (!*address) return ICA_NO_SERVER_ADDRESS;

    printf("Connection manager: starting session %s on %s\n", *program ? program : ica, address);
    fflush(stdout);
    return OPERATION_SUCCESS;
}

int CCMExit(void)
{
    return OPERATION_SUCCESS;
}
