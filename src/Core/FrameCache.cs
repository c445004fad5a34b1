/*
 * Caches rendered frames by integer index in least-recently-used order. Get returns a hit and
 * moves it to the front of _order; on a miss it calls the loader, stores the result with a size
 * estimate, and then evicts from the back of _order until both the frame count and the byte total
 * are within their limits. _map, _order and _size hold the same keys, and Clear resets all of them
 * together.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace JallaVo.Core;

/// <summary>
/// 逐帧渲染缓存（LRU），按帧数 + 估算内存双重裁剪。
/// </summary>
internal sealed class FrameCache
{
    private long _bytes;

    public int Count => _map.Count;
    public long Bytes => _bytes;

    public BitmapSource Get(int index, Func<int, BitmapSource?> loader)
    {
        if (_map.TryGetValue(index, out var hit))
        {
            Touch(index);
            return hit;
        }
        var bmp = loader(index);
        if (bmp is null) return null!;
        _map[index] = bmp;
        _order.AddFirst(index);
        // Estimates four bytes per pixel, so a 1920×1080 frame counts 8,294,400 bytes and about
        // twelve such frames fit under the 96 MB limit.
        var size = (long)bmp.PixelWidth * bmp.PixelHeight * 4;
        _size[index] = size;
        _bytes += size;
        // A frame whose own estimate exceeds MaxBytes is evicted right after it is inserted, but
        // it is still returned to the caller.
        while ((_map.Count > MaxFrames || _bytes > MaxBytes) && _order.Last is { } last)
        {
            var i = last.Value;
            _order.RemoveLast();
            if (_size.Remove(i, out var b))
                _bytes -= b;
            _map.Remove(i);
        }
        return bmp;
    }

    /// <summary>把命中的帧移到最近使用端。</summary>
    private void Touch(int index)
    {
        // Find scans the list, so a hit costs time linear in the cached count, which stays at 16
        // or fewer.
        var node = _order.Find(index);
        if (node is null)
            return;

        _order.Remove(node);
        _order.AddFirst(index);
    }

    public void Clear()
    {
        _map.Clear();
        _order.Clear();
        _size.Clear();
        _bytes = 0;
    }

    private readonly Dictionary<int, BitmapSource> _map = new();
    private readonly LinkedList<int> _order = new();
    private readonly Dictionary<int, long> _size = new();

    // 帧数上限与估算内存上限（96 MB）。
    private const int MaxFrames = 16;
    private const long MaxBytes = 96L * 1024 * 1024;
}
