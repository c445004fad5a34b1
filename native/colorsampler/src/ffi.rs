//! 各导出共用的 FFI 约定：UTF-16 参数 + 字符数，RsString 文本结果，{data, len} 字节体，
//! 以及不让 panic 越过 FFI 边界的 guard。

use std::panic::{catch_unwind, AssertUnwindSafe};
use std::path::PathBuf;

/// C# 侧 `RsString { IntPtr Data; int Len; int Cap; }`，Len 为 UTF-16 单元数。
#[repr(C)]
pub struct RsString {
    data: *mut u16,
    len: i32,
    cap: i32,
}

/// 把文本装进堆上的 RsString；用配对的 free 函数（最终调 `rs_string_free`）释放。
pub fn rs_string(s: &str) -> *mut RsString {
    let mut v: Vec<u16> = s.encode_utf16().collect();
    let (data, len, cap) = (v.as_mut_ptr(), v.len() as i32, v.capacity() as i32);
    std::mem::forget(v);
    Box::into_raw(Box::new(RsString { data, len, cap }))
}

/// # Safety
/// `p` 为 null，或是 `rs_string` 返回且尚未释放的指针。
pub unsafe fn rs_string_free(p: *mut RsString) {
    if p.is_null() {
        return;
    }
    let s = Box::from_raw(p);
    if !s.data.is_null() {
        drop(Vec::from_raw_parts(s.data, s.len as usize, s.cap as usize));
    }
}

/// 字节结果 `{ IntPtr Data; ulong Len; }`（C# 的 IfBlob / NpBlob 同此布局）。
#[repr(C)]
pub struct Blob {
    data: *mut u8,
    len: u64,
}

pub fn blob(v: Vec<u8>) -> *mut Blob {
    let b = v.into_boxed_slice();
    let len = b.len() as u64;
    Box::into_raw(Box::new(Blob { data: Box::into_raw(b) as *mut u8, len }))
}

/// # Safety
/// `p` 为 null，或是 `blob` 返回且尚未释放的指针。
pub unsafe fn blob_free(p: *mut Blob) {
    if p.is_null() {
        return;
    }
    let b = Box::from_raw(p);
    if !b.data.is_null() {
        drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(b.data, b.len as usize)));
    }
}

/// # Safety
/// `p` 为 null（此时 len 应为 0），或指向至少 `len` 个 u16。
pub unsafe fn utf16<'a>(p: *const u16, len: i32) -> &'a [u16] {
    if p.is_null() || len <= 0 {
        &[]
    } else {
        std::slice::from_raw_parts(p, len as usize)
    }
}

/// # Safety
/// 同 `utf16`。
pub unsafe fn arg_string(p: *const u16, len: i32) -> String {
    String::from_utf16_lossy(utf16(p, len))
}

/// 路径参数；Windows 上按宽字符原样保留（含不成对代理项）。
/// # Safety
/// 同 `utf16`。
pub unsafe fn arg_path(p: *const u16, len: i32) -> PathBuf {
    #[cfg(windows)]
    {
        use std::os::windows::ffi::OsStringExt;
        PathBuf::from(std::ffi::OsString::from_wide(utf16(p, len)))
    }
    #[cfg(not(windows))]
    {
        PathBuf::from(arg_string(p, len))
    }
}

/// 运行 `f`；若 panic，返回 `fallback()`。
pub fn guard<T>(fallback: impl FnOnce() -> T, f: impl FnOnce() -> T) -> T {
    catch_unwind(AssertUnwindSafe(f)).unwrap_or_else(|_| fallback())
}
