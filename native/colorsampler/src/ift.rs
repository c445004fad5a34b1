//! 图片格式转换的辅助（ift_*）：质量等级、透明像素压黑底、PNG 包成 SVG。
//! 字节结果为 IfBlob { data, len }，用 ift_free_blob 释放；参数无效时返回 null。

use crate::ffi::{blob, blob_free, guard, Blob};

/// 滑块质量（0..1）→ 编码器质量等级 1..100（0.7 → 70）；NaN 取页面默认的 70。
#[no_mangle]
pub extern "C" fn ift_quality_level(quality: f64) -> i32 {
    if quality.is_nan() {
        return 70;
    }
    (quality * 100.0).round().clamp(1.0, 100.0) as i32
}

/// 直通 alpha 的 BGRA32（stride = w*4）铺到黑底：颜色乘以 alpha，alpha 置 255。
/// 结果同为 w*h*4 字节的 BGRA32（可当 Bgr32 用）。
///
/// # Safety
/// `src` 为 null，或指向至少 w*h*4 字节。
#[no_mangle]
pub unsafe extern "C" fn ift_flatten_black(src: *const u8, w: u32, h: u32) -> *mut Blob {
    let n = match (w as usize).checked_mul(h as usize).and_then(|n| n.checked_mul(4)) {
        Some(n) if n > 0 && !src.is_null() => n,
        _ => return std::ptr::null_mut(),
    };
    let px = std::slice::from_raw_parts(src, n);
    guard(std::ptr::null_mut, || {
        let out = px
            .chunks_exact(4)
            .flat_map(|p| {
                let a = p[3] as u32;
                let f = |c: u8| ((c as u32 * a + 127) / 255) as u8;
                [f(p[0]), f(p[1]), f(p[2]), 255]
            })
            .collect();
        blob(out)
    })
}

fn base64(data: &[u8]) -> String {
    const T: &[u8; 64] = b"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    let mut s = String::with_capacity(data.len().div_ceil(3) * 4);
    for c in data.chunks(3) {
        let n = (c[0] as u32) << 16 | (*c.get(1).unwrap_or(&0) as u32) << 8 | *c.get(2).unwrap_or(&0) as u32;
        for (i, shift) in [18, 12, 6, 0].into_iter().enumerate() {
            s.push(if i <= c.len() { T[(n >> shift & 63) as usize] as char } else { '=' });
        }
    }
    s
}

/// 把 PNG 以 base64 data URI 嵌进 w×h 的 <svg>（UTF-8 文本）。w 或 h 为 0 时取 PNG 自身尺寸；
/// 输入不是 PNG 时返回 null。
///
/// # Safety
/// `png` 为 null，或指向至少 png_len 字节。
#[no_mangle]
pub unsafe extern "C" fn ift_svg_wrap(png: *const u8, png_len: u64, w: u32, h: u32) -> *mut Blob {
    if png.is_null() || png_len < 24 || png_len > usize::MAX as u64 {
        return std::ptr::null_mut();
    }
    let data = std::slice::from_raw_parts(png, png_len as usize);
    guard(std::ptr::null_mut, || {
        if &data[..8] != b"\x89PNG\r\n\x1a\n" {
            return std::ptr::null_mut();
        }
        let be = |o: usize| u32::from_be_bytes([data[o], data[o + 1], data[o + 2], data[o + 3]]);
        let (w, h) = if w == 0 || h == 0 { (be(16), be(20)) } else { (w, h) };
        let svg = format!(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" \
             width=\"{w}\" height=\"{h}\" viewBox=\"0 0 {w} {h}\">\
             <image width=\"{w}\" height=\"{h}\" xlink:href=\"data:image/png;base64,{}\"/></svg>",
            base64(data)
        );
        blob(svg.into_bytes())
    })
}

/// # Safety
/// `p` 为 null 或本模块返回的 blob，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn ift_free_blob(p: *mut Blob) {
    blob_free(p)
}
