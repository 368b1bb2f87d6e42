// Stand-in for the outside FundamentalLib library: named shared memory between processes, backed by a memory-mapped file.
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;

namespace FundamentalLib;

/// <summary>
/// File layout: an 8-byte sequence counter bumped by every Post, then mySz payload bytes. The file is
/// /dev/shm/dobj_{name} (or the temp folder), created when missing. All openers of one name share the
/// named mutex.
/// </summary>
public unsafe class DObject
{
    public delegate byte[] ReadDelegate();

    public readonly int mySz;
    public readonly byte* myPtr;
    public readonly Mutex mutex;
    readonly long* seq;
    long seen;
    readonly MemoryMappedFile mmf;
    readonly MemoryMappedViewAccessor view;

    public DObject(string name, int size)
    {
        if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
        var safe = new StringBuilder();
        foreach (var ch in name) safe.Append(ch == '/' || ch == '\\' || ch == ':' || char.IsControl(ch) ? '_' : ch);
        var dir = Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath();
        var path = Path.Combine(dir, "dobj_" + safe);
        mutex = new Mutex(false, "Global\\dobj_" + safe);
        Lock();
        try
        {
            var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            long cap = Math.Max(fs.Length, 8L + size);
            mmf = MemoryMappedFile.CreateFromFile(fs, null, cap, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
        }
        finally { mutex.ReleaseMutex(); }
        view = mmf.CreateViewAccessor(0, 8L + size);
        byte* p = null;
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        p += view.PointerOffset;
        seq = (long*)p;
        myPtr = p + 8;
        mySz = size;
        seen = Volatile.Read(ref *seq);
    }

    void Lock()
    {
        try { mutex.WaitOne(); }
        catch (AbandonedMutexException) { } // the mutex is owned now all the same
    }

    /// <summary>A delegate copying payload bytes [offset, offset+length) under the mutex.</summary>
    public ReadDelegate Reader(int offset, int length)
    {
        if (offset < 0 || length < 0 || (long)offset + length > mySz) throw new ArgumentOutOfRangeException(nameof(length));
        return () =>
        {
            var b = new byte[length];
            Lock();
            try { Marshal.Copy((IntPtr)(myPtr + offset), b, 0, length); }
            finally { mutex.ReleaseMutex(); }
            return b;
        };
    }

    /// <summary>Producer side: copies data into the payload at offset under the mutex and bumps the counter.</summary>
    public void Post(byte[] data, int offset = 0)
    {
        if (offset < 0 || (long)offset + data.Length > mySz) throw new ArgumentOutOfRangeException(nameof(data));
        Lock();
        try
        {
            Marshal.Copy(data, 0, (IntPtr)(myPtr + offset), data.Length);
            Interlocked.Increment(ref *seq);
        }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>Waits up to ms milliseconds (negative: forever) for data posted since this instance last saw the counter.</summary>
    public bool Wait(int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (true)
        {
            long now = Volatile.Read(ref *seq), old = Interlocked.Read(ref seen);
            if (now != old)
            {
                if (Interlocked.CompareExchange(ref seen, now, old) == old) return true;
                continue;
            }
            if (ms >= 0 && Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(1);
        }
    }

    public void Wait() => Wait(-1);
}
