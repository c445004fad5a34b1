//! 调整图片大小（C# RustApi.Compose）：源图缩放后放到指定大小、指定背景色的画布上。

use image::imageops::{self, FilterType};
use image::RgbaImage;

use crate::ffi::guard;

/// C# 侧 `IrCanvas`（ScCanvas 同此布局）：Width × Height × 4 字节预乘 BGRA。
#[repr(C)]
pub struct Canvas {
    width: u32,
    height: u32,
    data: *mut u8,
}

pub fn canvas(w: u32, h: u32, px: Vec<u8>) -> *mut Canvas {
    let data = Box::into_raw(px.into_boxed_slice()) as *mut u8;
    Box::into_raw(Box::new(Canvas { width: w, height: h, data }))
}

/// # Safety
/// `p` 为 null，或是 `canvas` 返回且尚未释放的指针。
pub unsafe fn canvas_free(p: *mut Canvas) {
    if p.is_null() {
        return;
    }
    let c = Box::from_raw(p);
    let n = c.width as usize * c.height as usize * 4;
    drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(c.data, n)));
}

fn mul(c: u8, a: u8) -> u8 {
    ((c as u32 * a as u32 + 127) / 255) as u8
}

/// 源图（直通 BGRA，stride=src_w*4）缩放成 dst_w×dst_h，左上角放在画布 (dst_x, dst_y)，超出画布的部分裁掉；
/// 画布底色为 bg（直通 RGBA）。返回预乘 BGRA；尺寸为 0 时返回 null。
///
/// # Safety
/// `src` 指向至少 src_w×src_h×4 字节。
#[no_mangle]
pub unsafe extern "C" fn ir_compose(
    src: *const u8, src_w: u32, src_h: u32, canvas_w: u32, canvas_h: u32,
    dst_x: i32, dst_y: i32, dst_w: i32, dst_h: i32,
    bg_r: u8, bg_g: u8, bg_b: u8, bg_a: u8,
) -> *mut Canvas {
    if src.is_null() || src_w == 0 || src_h == 0 || canvas_w == 0 || canvas_h == 0 || dst_w < 1 || dst_h < 1 {
        return std::ptr::null_mut();
    }
    let input = std::slice::from_raw_parts(src, src_w as usize * src_h as usize * 4);
    guard(std::ptr::null_mut, || {
        // 先预乘再缩放，透明像素的颜色不会渗进边缘。
        let pre: Vec<u8> = input.chunks_exact(4).flat_map(|p| [mul(p[0], p[3]), mul(p[1], p[3]), mul(p[2], p[3]), p[3]]).collect();
        let img = RgbaImage::from_raw(src_w, src_h, pre).expect("size");
        let scaled = imageops::resize(&img, dst_w as u32, dst_h as u32, FilterType::Triangle);
        let bg = [mul(bg_b, bg_a), mul(bg_g, bg_a), mul(bg_r, bg_a), bg_a];
        let (cw, ch) = (canvas_w as usize, canvas_h as usize);
        let mut out: Vec<u8> = bg.iter().copied().cycle().take(cw * ch * 4).collect();
        for (sx, sy, p) in scaled.enumerate_pixels() {
            let (x, y) = (dst_x as i64 + sx as i64, dst_y as i64 + sy as i64);
            if x < 0 || y < 0 || x >= cw as i64 || y >= ch as i64 {
                continue;
            }
            let o = (y as usize * cw + x as usize) * 4;
            let inv = 255 - p[3];
            for i in 0..4 {
                out[o + i] = p[i].saturating_add(mul(out[o + i], inv));
            }
        }
        canvas(canvas_w, canvas_h, out)
    })
}

/// # Safety
/// `p` 为 null，或是 `ir_compose` 返回且尚未释放的指针。
#[no_mangle]
pub unsafe extern "C" fn ir_free(p: *mut Canvas) {
    canvas_free(p)
}
