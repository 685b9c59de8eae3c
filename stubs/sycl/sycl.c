/* Stand-in for the SYCL device libraries (a compute device): one CPU device, queues on it, and every kernel answers BackendError. */
#define _GNU_SOURCE /* strcasestr */
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/sysinfo.h>

/* Field for field the DeviceInfo the loaders marshal: LPStr strings, an int device type, one-byte bools. */
typedef struct {
    const char *libraryId;
    int deviceType;
    const char *backendName, *vendorName, *deviceName, *id;
    bool isFallbackDevice, requiresDriverUpdate;
} DeviceInfo;

enum { DEVICE_CPU = 1 };
enum { BACKEND_ERROR = 4 }; /* NativeResult.BackendError: no compute backend stands behind this device */

static const DeviceInfo cpu = { "AdaptiveCpp", DEVICE_CPU, "cpu", "StandIn", "CPU", "0", false, false };

static DeviceInfo *copy_cpu(void)
{
    DeviceInfo *info = malloc(sizeof *info);
    if (info) *info = cpu;
    return info;
}

/* The bridge (callbacks) is passed by value last; the stand-in reads none of it, so it is not declared. */

/* A queue is opened only for a selector that names a CPU ("cpu", "Cpu/cpu/…", "AdaptiveCpp/cpu-no-cache"). */
void *CreateSyclQueue(const char *deviceId)
{
    return deviceId && strcasestr(deviceId, "cpu") ? copy_cpu() : NULL;
}

void DestroySyclQueue(void *queue) { free(queue); }

void GetDevicesVerbose(DeviceInfo **devices, int *count)
{
    *devices = copy_cpu();
    *count = *devices ? 1 : 0;
}

void GetDevices(DeviceInfo **devices, int *count, char **problems)
{
    GetDevicesVerbose(devices, count);
    *problems = NULL;
}

void FreeDevices(DeviceInfo *devices) { free(devices); }
DeviceInfo *GetDeviceInfo(void *queue) { return queue ? copy_cpu() : NULL; }
void FreeDeviceInfo(DeviceInfo *info) { free(info); }
void FreeString(char *text) { free(text); }

/* The CPU device's memory is the host's: free RAM, and free plus buffer RAM for the relaxed estimate. */
int64_t GetAvailableDeviceMemory(void *queue)
{
    struct sysinfo s;
    return sysinfo(&s) ? 0 : (int64_t)s.freeram * s.mem_unit;
}

int64_t GetAvailableDeviceMemoryRelaxed(void *queue)
{
    struct sysinfo s;
    return sysinfo(&s) ? 0 : (int64_t)(s.freeram + s.bufferram) * s.mem_unit;
}

/* Kernels: arguments are left unread (the caller cleans the stack), the answer is BackendError. */
#define KERNEL(name) int name(void) { return BACKEND_ERROR; }
KERNEL(MedianFilter) KERNEL(Shade) KERNEL(ShadeX) KERNEL(SunLightIntegral) KERNEL(ThermalSimulation)
KERNEL(ThermalSimulation3) KERNEL(ColorTransportSimulation) KERNEL(FlowSimulation) KERNEL(ParallelErosionSimulation)
KERNEL(MeshRasterizer_RenderPointCloud) KERNEL(MeshRasterizer_RenderMesh) KERNEL(MeshRasterizer_RenderMeshWithTriplanarDisplacement)
KERNEL(MeshRasterizer_ComputeTangentSpaceNormals) KERNEL(Cellular3D_Render) KERNEL(ThermalShaper_Process)
KERNEL(SplineTools_RenderRoad) KERNEL(SplineTools_Rivers_Render) KERNEL(DuneSimulation) KERNEL(Texture3D_Generate)
KERNEL(SpectralEmbedding) KERNEL(ThermalBenchmarkWithTransfer)
