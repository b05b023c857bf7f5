/*
 * Stand-in for the five Windows kernel32 file calls that the execution tool's AdsFile makes to
 * read and write an NTFS alternate data stream ("file:stream"). Built on non-Windows as
 * libkernel32.so beside ExecutionTool.exe, where Mono loads it for DllImport("kernel32"). A stream
 * is kept as a plain file of the name "file:stream"; handles are file descriptors.
 */
#include <fcntl.h>
#include <stdint.h>
#include <sys/stat.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define CREATE_NEW 1u
#define CREATE_ALWAYS 2u
#define OPEN_ALWAYS 4u
#define INVALID_HANDLE_VALUE 0xFFFFFFFFu

uint32_t CreateFile(const char *fileName, uint32_t desiredAccess, uint32_t shareMode, void *attributes,
                    uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    int flags = (desiredAccess & GENERIC_READ) && (desiredAccess & GENERIC_WRITE) ? O_RDWR
              : (desiredAccess & GENERIC_WRITE) ? O_WRONLY : O_RDONLY;
    if (creationDisposition == CREATE_NEW) flags |= O_CREAT | O_EXCL;
    if (creationDisposition == CREATE_ALWAYS) flags |= O_CREAT | O_TRUNC;
    if (creationDisposition == OPEN_ALWAYS) flags |= O_CREAT;
    int fd = open(fileName, flags, 0644);
    return fd < 0 ? INVALID_HANDLE_VALUE : (uint32_t)fd;
}

uint32_t GetFileSize(uint32_t handle, uint32_t *fileSizeHigh)
{
    struct stat info;
    if (fstat((int)handle, &info) != 0) return INVALID_HANDLE_VALUE;
    if (fileSizeHigh) *fileSizeHigh = (uint32_t)((uint64_t)info.st_size >> 32);
    return (uint32_t)info.st_size;
}

int32_t ReadFile(uint32_t handle, uint8_t *buffer, uint32_t bytesToRead, uint32_t *bytesRead, void *overlapped)
{
    ssize_t n = read((int)handle, buffer, bytesToRead);
    *bytesRead = n < 0 ? 0 : (uint32_t)n;
    return n >= 0;
}

int32_t WriteFile(uint32_t handle, const uint8_t *buffer, uint32_t bytesToWrite, uint32_t *bytesWritten, void *overlapped)
{
    ssize_t n = write((int)handle, buffer, bytesToWrite);
    *bytesWritten = n < 0 ? 0 : (uint32_t)n;
    return n >= 0;
}

int32_t CloseHandle(uint32_t handle)
{
    return close((int)handle) == 0;
}
