/*
 * Reports whether a path names a regular file through a per-OS check: file attributes on Windows,
 * statx from libc on Linux and stat from libc on macOS. Other platforms, a failing native call and
 * the listed exceptions all give false.
 */
using System.Runtime.InteropServices;

namespace GaldaVio.Desktop;

static class RegularFile
{
    internal static bool IsReadable(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var attributes = File.GetAttributes(path);
                return !attributes.HasFlag(FileAttributes.Directory)
                    && !attributes.HasFlag(FileAttributes.Device);
            }

            if (OperatingSystem.IsLinux())
            {
                return Statx.IsRegular(path);
            }

            if (OperatingSystem.IsMacOS())
            {
                return DarwinStat.IsRegular(path);
            }

            return false;
        }
        catch (Exception ex) when (
            ex is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException
            or DllNotFoundException
            or EntryPointNotFoundException)
        {
            return false;
        }
    }

    private static class Statx
    {
        /// <summary>
        /// Makes relative paths resolve against the current working directory.
        /// </summary>
        private const int AtFdcwd = -100;
        private const uint BasicStats = 0x7ff;
        private const ushort FileTypeMask = 0xF000;
        /// <summary>
        /// POSIX file-type bits: mode masked with 0xF000 equals 0x8000 only for regular files.
        /// </summary>
        private const ushort RegularFile = 0x8000;

        [DllImport("libc", SetLastError = true)]
        private static extern int statx(
            int dirfd,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string pathname,
            int flags,
            uint mask,
            out Buffer buffer);

        /// <summary>
        /// Flags 0 means symbolic links are followed, so a link to a regular file counts as
        /// regular.
        /// </summary>
        internal static bool IsRegular(string path)
            => statx(AtFdcwd, path, 0, BasicStats, out var buffer) == 0
                && (buffer.Mode & FileTypeMask) == RegularFile;

        /// <summary>
        /// The buffer is larger than the kernel's statx structure; only the mode at offset 28 is
        /// read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 256)]
        private struct Buffer
        {
            [FieldOffset(28)]
            public ushort Mode;
        }
    }

    private static class DarwinStat
    {
        private const ushort FileTypeMask = 0xF000;
        private const ushort RegularFile = 0x8000;

        [DllImport("libc", SetLastError = true)]
        private static extern int stat(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            out Buffer buffer);

        internal static bool IsRegular(string path)
            => stat(path, out var buffer) == 0
                && (buffer.Mode & FileTypeMask) == RegularFile;

        [StructLayout(LayoutKind.Explicit, Size = 256)]
        private struct Buffer
        {
            /// <summary>
            /// In the 64-bit macOS stat layout the mode follows the 4-byte device field.
            /// </summary>
            [FieldOffset(4)]
            public ushort Mode;
        }
    }
}
