using System.IO.Compression;
using System.Buffers;
using System.Security.Cryptography;

namespace UOMirrorLauncher;

readonly record struct InstallProgress(string Stage, int Percent, int Completed, int Total);
