//! 纯色图生成（C# RustApi.SolidGenerate）：纯色矩形，四角各自圆角（抗锯齿），可垫背景色。

use crate::ir::{canvas, canvas_free, Canvas};

/// 像素中心 (px, py) 落在圆角矩形内的覆盖率（0..1）。半径已由 C# 夹到短边一半以内。
fn coverage(px: f32, py: f32, w: f32, h: f32, r: [f32; 4]) -> f32 {
    // 四角：左上、右上、右下、左下；各自圆心在距两边 r 处。
    let corners = [(r[0], r[0], r[0]), (w - r[1], r[1], r[1]), (w - r[2], h - r[2], r[2]), (r[3], h - r[3], r[3])];
    for (i, &(cx, cy, rad)) in corners.iter().enumerate() {
        let inside_x = if i == 0 || i == 3 { px < cx } else { px > cx };
        let inside_y = if i < 2 { py < cy } else { py > cy };
        if rad > 0.0 && inside_x && inside_y {
            let d = ((px - cx).powi(2) + (py - cy).powi(2)).sqrt();
            return (rad - d + 0.5).clamp(0.0, 1.0);
        }
    }
    1.0
}

/// width×height 的纯色 (r,g,b,a) 圆角矩形叠在背景 (bg_*) 上；返回预乘 BGRA，尺寸 < 1 返回 null。
#[no_mangle]
pub extern "C" fn sc_generate(
    width: i32, height: i32, r: u8, g: u8, b: u8, a: u8,
    rtl: i32, rtr: i32, rbr: i32, rbl: i32,
    bg_r: u8, bg_g: u8, bg_b: u8, bg_a: u8,
) -> *mut Canvas {
    if width < 1 || height < 1 {
        return std::ptr::null_mut();
    }
    let radii = [rtl, rtr, rbr, rbl].map(|v| v.max(0) as f32);
    let (fg, ba) = ([b, g, r].map(|c| c as f32 / 255.0), bg_a as f32 / 255.0);
    let bg = [bg_b, bg_g, bg_r].map(|c| c as f32 / 255.0 * ba);
    let mut out = Vec::with_capacity(width as usize * height as usize * 4);
    for y in 0..height {
        for x in 0..width {
            let fa = a as f32 / 255.0 * coverage(x as f32 + 0.5, y as f32 + 0.5, width as f32, height as f32, radii);
            for i in 0..3 {
                out.push(((fg[i] * fa + bg[i] * (1.0 - fa)) * 255.0).round() as u8);
            }
            out.push(((fa + ba * (1.0 - fa)) * 255.0).round() as u8);
        }
    }
    canvas(width as u32, height as u32, out)
}

/// # Safety
/// `p` 为 null，或是 `sc_generate` 返回且尚未释放的指针。
#[no_mangle]
pub unsafe extern "C" fn sc_free(p: *mut Canvas) {
    canvas_free(p)
}
