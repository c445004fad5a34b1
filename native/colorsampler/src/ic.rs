//! 图片裁剪（ic_*）：按比例步骤链裁剪直通 BGRA32，给结果外接四角加圆角，输出预乘 BGRA32。
//! 结果为 IcBitmap { width, height, data }，用 ic_free 释放；参数无效或结果为空时返回 null。

use crate::ffi::guard;

/// C# 侧 `IcStep { float X, Y, W, H; int Remove; }`：选区占上一步结果的比例。
#[repr(C)]
pub struct IcStep {
    x: f32,
    y: f32,
    w: f32,
    h: f32,
    remove: i32,
}

/// C# 侧 `IcBitmap { int Width; int Height; IntPtr Data; }`，Data 为 Width*Height*4 字节。
#[repr(C)]
pub struct IcBitmap {
    width: i32,
    height: i32,
    data: *mut u8,
}

/// 比例区间 [f0, f0+len] → 像素区间 [a, b)，四舍五入并钳制到 0..n。
fn span(f0: f32, len: f32, n: usize) -> (usize, usize) {
    let a = (f0 as f64 * n as f64).round().clamp(0.0, n as f64) as usize;
    let b = ((f0 as f64 + len as f64) * n as f64).round().clamp(a as f64, n as f64) as usize;
    (a, b)
}

/// 一步：保留 = 只留选区；删除 = 去掉选区那一条（宽占比不小于高占比时按整行删，否则按整列删），其余拼合。
fn apply(w: usize, h: usize, px: &[u8], s: &IcStep) -> (usize, usize, Vec<u8>) {
    let (x0, x1) = span(s.x, s.w, w);
    let (y0, y1) = span(s.y, s.h, h);
    let (cols, rows): (Vec<usize>, Vec<usize>) = if s.remove == 0 {
        ((x0..x1).collect(), (y0..y1).collect())
    } else if s.w >= s.h {
        ((0..w).collect(), (0..y0).chain(y1..h).collect())
    } else {
        ((0..x0).chain(x1..w).collect(), (0..h).collect())
    };
    let mut out = Vec::with_capacity(cols.len() * rows.len() * 4);
    for &y in &rows {
        for &x in &cols {
            let i = (y * w + x) * 4;
            out.extend_from_slice(&px[i..i + 4]);
        }
    }
    (cols.len(), rows.len(), out)
}

/// 圆角：mask 位 TL=1 TR=2 BL=4 BR=8；半径不超过短边一半，边缘按覆盖度抗锯齿（乘到 alpha 上）。
fn round_corners(w: usize, h: usize, px: &mut [u8], radius: f64, mask: u8) {
    let r = radius.min(w as f64 / 2.0).min(h as f64 / 2.0);
    if !(r > 0.0) || mask & 15 == 0 {
        return;
    }
    let n = r.ceil() as usize;
    for (bit, left, top) in [(1u8, true, true), (2, false, true), (4, true, false), (8, false, false)] {
        if mask & bit == 0 {
            continue;
        }
        let cx = if left { r } else { w as f64 - r };
        let cy = if top { r } else { h as f64 - r };
        for dy in 0..n {
            for dx in 0..n {
                let x = if left { dx } else { w - 1 - dx };
                let y = if top { dy } else { h - 1 - dy };
                // 只量朝外的一侧：越过圆心的像素属于直边，距离取 0。
                let ox = (if left { cx - (x as f64 + 0.5) } else { x as f64 + 0.5 - cx }).max(0.0);
                let oy = (if top { cy - (y as f64 + 0.5) } else { y as f64 + 0.5 - cy }).max(0.0);
                let d = ox.hypot(oy);
                let cov = (r - d + 0.5).clamp(0.0, 1.0);
                let a = &mut px[(y * w + x) * 4 + 3];
                *a = (*a as f64 * cov).round() as u8;
            }
        }
    }
}

/// # Safety
/// `src` 指向 w*h*4 字节；`steps` 为 null（此时 count 应为 0）或指向 count 个 IcStep。
#[no_mangle]
pub unsafe extern "C" fn ic_apply_chain(src: *const u8, w: i32, h: i32, steps: *const IcStep, count: i32,
    corner: f32, corner_mask: u8) -> *mut IcBitmap {
    if src.is_null() || w <= 0 || h <= 0 {
        return std::ptr::null_mut();
    }
    let (w, h) = (w as usize, h as usize);
    let px = std::slice::from_raw_parts(src, w * h * 4);
    let steps = if steps.is_null() || count <= 0 { &[][..] } else { std::slice::from_raw_parts(steps, count as usize) };
    guard(std::ptr::null_mut, || {
        let (mut cw, mut ch, mut cur) = (w, h, px.to_vec());
        for s in steps {
            (cw, ch, cur) = apply(cw, ch, &cur, s);
            if cw == 0 || ch == 0 {
                return std::ptr::null_mut();
            }
        }
        round_corners(cw, ch, &mut cur, corner as f64, corner_mask);
        for p in cur.chunks_exact_mut(4) {
            let a = p[3] as u32;
            for c in &mut p[..3] {
                *c = ((*c as u32 * a + 127) / 255) as u8;
            }
        }
        let data = Box::into_raw(cur.into_boxed_slice()) as *mut u8;
        Box::into_raw(Box::new(IcBitmap { width: cw as i32, height: ch as i32, data }))
    })
}

/// # Safety
/// `p` 为 null 或 ic_apply_chain 的结果，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn ic_free(p: *mut IcBitmap) {
    if p.is_null() {
        return;
    }
    let b = Box::from_raw(p);
    let len = b.width as usize * b.height as usize * 4;
    drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(b.data, len)));
}
