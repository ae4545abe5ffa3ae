/* Stand-in for the native IPU library MIRIVO.Bg.IpuLib.dll: prints what each call gets, and for a
 * background picture its length and a checksum (FNV-1a) of the full-HD NV12 bytes. */
#include <stdint.h>
#include <stdio.h>

#define NV12_FULL_HD_LENGTH (1920 * 1080 * 3 / 2)

static char last_call[256];

static int64_t report(void)
{
    printf("[stand-in] %s\n", last_call);
    fflush(stdout);
    return 0;
}

int64_t TuneIpu(uint64_t feature, uint32_t onoff, uint32_t level)
{
    snprintf(last_call, sizeof last_call, "IpuLib TuneIpu feature %llu, on %u, level %u", (unsigned long long)feature, onoff, level);
    return report();
}

int64_t SetIpuBackgroundReplacement(uint32_t onoff, const uint8_t *nv12)
{
    if (!onoff)
    {
        snprintf(last_call, sizeof last_call, "IpuLib SetIpuBackgroundReplacement on 0");
        return report();
    }
    uint32_t checksum = 2166136261u;
    for (int i = 0; i < NV12_FULL_HD_LENGTH; i++)
    {
        checksum = (checksum ^ nv12[i]) * 16777619u;
    }
    snprintf(last_call, sizeof last_call, "IpuLib SetIpuBackgroundReplacement on 1, %d bytes, checksum %08X", NV12_FULL_HD_LENGTH, checksum);
    return report();
}

/* The last call, as printed. */
const char *LastCall(void)
{
    return last_call;
}
