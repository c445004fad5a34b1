//! 透明区域检测（it_*）：alpha 低于阈值的像素按 4 连通分区，面积不足 min_area 的区域忽略，
//! 其余区域按配色标在底图上，可再描边；另出图例。
//! 像素为直通 alpha 的 BGRA32（stride = w*4）。结果为 ItResult，用 it_free 释放；参数无效时返回 null。

use crate::ffi::guard;

/// C# 侧 `ItResult`：Bgra 为 w*h*4 字节的结果图（直通 BGRA32），Kept 为 w*h 字节（1 = 属于保留区域）。
#[repr(C)]
pub struct ItResult {
    bgra: *mut u8,
    kept: *mut u8,
    width: i32,
    height: i32,
    trans_count: i64,
    full_count: i64,
    region_count: i32,
    ignored_regions: i32,
    has_alpha: i32,
}

/// 配色 0–3：红、蓝、绿、橙（RGB）；4 为彩虹，按透明度取色相。
const SCHEMES: [[f32; 3]; 4] = [[239.0, 68.0, 68.0], [59.0, 130.0, 246.0], [34.0, 197.0, 94.0], [249.0, 115.0, 22.0]];

/// 透明度 t（0 = 不透明，1 = 完全透明）的标记色（RGB）与覆盖强度。彩虹从紫（微透明）到红（完全透明）；
/// deep 时越透明覆盖越强，否则强度固定。
fn mark(scheme: i32, deep: bool, t: f32) -> ([f32; 3], f32) {
    let rgb = if scheme == 4 {
        let h = 270.0 * (1.0 - t) / 60.0;
        let x = 1.0 - (h % 2.0 - 1.0).abs();
        let [r, g, b] = match h as i32 { 0 => [1.0, x, 0.0], 1 => [x, 1.0, 0.0], 2 => [0.0, 1.0, x], 3 => [0.0, x, 1.0], _ => [x, 0.0, 1.0] };
        [r * 255.0, g * 255.0, b * 255.0]
    } else {
        *SCHEMES.get(scheme as usize).unwrap_or(&SCHEMES[0])
    };
    (rgb, if deep { 0.25 + 0.7 * t } else { 0.8 })
}

/// 把强度为 s 的 RGB 色以 source-over 叠到直通 BGRA 像素 p 上。
fn over(p: &mut [u8], rgb: [f32; 3], s: f32) {
    let ba = p[3] as f32 / 255.0;
    let a = s + ba * (1.0 - s);
    for (i, c) in [rgb[2], rgb[1], rgb[0]].into_iter().enumerate() {
        p[i] = ((c * s + p[i] as f32 * ba * (1.0 - s)) / a).round() as u8;
    }
    p[3] = (a * 255.0).round() as u8;
}

/// 方形（切比雪夫距离 ≤ r）膨胀，先横后竖。
fn dilate(m: &[bool], w: usize, h: usize, r: usize) -> Vec<bool> {
    let mut tmp = vec![false; m.len()];
    for y in 0..h {
        for x in 0..w {
            tmp[y * w + x] = (x.saturating_sub(r)..=(x + r).min(w - 1)).any(|i| m[y * w + i]);
        }
    }
    let mut res = vec![false; m.len()];
    for y in 0..h {
        for x in 0..w {
            res[y * w + x] = (y.saturating_sub(r)..=(y + r).min(h - 1)).any(|j| tmp[j * w + x]);
        }
    }
    res
}

/// threshold：alpha < threshold 算透明；base_kind 0=原图（dim 时原图 alpha 乘 0.35），1=棋盘格，
/// 2=白，3=黑；stroke_on 时在保留区域的边界向两侧画 stroke_w 像素宽的 (r,g,b) 描边。
///
/// # Safety
/// `data` 为 null，或指向至少 w*h*4 字节。
#[no_mangle]
pub unsafe extern "C" fn it_analyze(
    data: *const u8, w: i32, h: i32, threshold: i32, min_area: i32,
    scheme: i32, deep: i32, base_kind: i32, dim: i32,
    stroke_on: i32, stroke_r: i32, stroke_g: i32, stroke_b: i32, stroke_w: i32,
) -> *mut ItResult {
    let (wu, hu) = (w.max(0) as usize, h.max(0) as usize);
    let n = match wu.checked_mul(hu).and_then(|n| n.checked_mul(4)) {
        Some(n) if n > 0 && !data.is_null() => n / 4,
        _ => return std::ptr::null_mut(),
    };
    let px = std::slice::from_raw_parts(data, n * 4);
    guard(std::ptr::null_mut, || {
        let alpha = |i: usize| px[i * 4 + 3];
        let trans: Vec<bool> = (0..n).map(|i| (alpha(i) as i32) < threshold).collect();
        let mut kept = vec![0u8; n];
        let mut seen = vec![false; n];
        let (mut regions, mut ignored) = (0i32, 0i32);
        let mut stack = Vec::new();
        for start in 0..n {
            if !trans[start] || seen[start] {
                continue;
            }
            seen[start] = true;
            stack.push(start);
            let mut region = Vec::new();
            while let Some(i) = stack.pop() {
                region.push(i);
                let (x, y) = (i % wu, i / wu);
                let next = [(x > 0).then(|| i - 1), (x + 1 < wu).then(|| i + 1), (y > 0).then(|| i - wu), (y + 1 < hu).then(|| i + wu)];
                for j in next.into_iter().flatten() {
                    if trans[j] && !seen[j] {
                        seen[j] = true;
                        stack.push(j);
                    }
                }
            }
            if region.len() < min_area.max(0) as usize {
                ignored += 1;
            } else {
                regions += 1;
                region.into_iter().for_each(|i| kept[i] = 1);
            }
        }

        let mut out = vec![0u8; n * 4];
        for (i, p) in out.chunks_exact_mut(4).enumerate() {
            match base_kind {
                1 => p.copy_from_slice(if (i % wu / 8 + i / wu / 8) % 2 == 0 { &[255, 255, 255, 255] } else { &[235, 231, 229, 255] }),
                2 => p.copy_from_slice(&[255, 255, 255, 255]),
                3 => p.copy_from_slice(&[0, 0, 0, 255]),
                _ => {
                    p.copy_from_slice(&px[i * 4..i * 4 + 4]);
                    if dim != 0 {
                        p[3] = (p[3] as f32 * 0.35).round() as u8;
                    }
                }
            }
            if kept[i] == 1 {
                let (rgb, s) = mark(scheme, deep != 0, (255 - alpha(i)) as f32 / 255.0);
                over(p, rgb, s);
            }
        }
        if stroke_on != 0 {
            let edge: Vec<bool> = (0..n)
                .map(|i| {
                    let (x, y) = (i % wu, i / wu);
                    let outside = |j: usize| kept[j] == 0;
                    kept[i] == 1 && ((x > 0 && outside(i - 1)) || (x + 1 < wu && outside(i + 1)) || (y > 0 && outside(i - wu)) || (y + 1 < hu && outside(i + wu)))
                })
                .collect();
            let stroke = [stroke_b, stroke_g, stroke_r, 255].map(|c| c.clamp(0, 255) as u8);
            for (i, on) in dilate(&edge, wu, hu, (stroke_w.max(1) - 1) as usize).into_iter().enumerate() {
                if on {
                    out[i * 4..i * 4 + 4].copy_from_slice(&stroke);
                }
            }
        }

        let take = |v: Vec<u8>| Box::into_raw(v.into_boxed_slice()) as *mut u8;
        Box::into_raw(Box::new(ItResult {
            trans_count: trans.iter().filter(|&&t| t).count() as i64,
            full_count: (0..n).filter(|&i| alpha(i) == 0).count() as i64,
            has_alpha: (0..n).any(|i| alpha(i) < 255) as i32,
            bgra: take(out),
            kept: take(kept),
            width: w,
            height: h,
            region_count: regions,
            ignored_regions: ignored,
        }))
    })
}

/// 图例：从左（不透明）到右（完全透明）的标记色，强度作为 alpha，写进 out（w*h*4 字节 BGRA32）。
///
/// # Safety
/// `out` 为 null，或指向至少 w*h*4 字节。
#[no_mangle]
pub unsafe extern "C" fn it_build_legend(out: *mut u8, w: i32, h: i32, scheme: i32, deep: i32) {
    if out.is_null() || w <= 0 || h <= 0 {
        return;
    }
    let (w, h) = (w as usize, h as usize);
    let buf = std::slice::from_raw_parts_mut(out, w * h * 4);
    guard(|| (), || {
        for (i, p) in buf.chunks_exact_mut(4).enumerate() {
            let t = if w > 1 { (i % w) as f32 / (w - 1) as f32 } else { 1.0 };
            let (rgb, s) = mark(scheme, deep != 0, t);
            p.copy_from_slice(&[rgb[2], rgb[1], rgb[0], s * 255.0].map(|c| c.round() as u8));
        }
    })
}

/// # Safety
/// `p` 为 null 或 it_analyze 返回的指针，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn it_free(p: *mut ItResult) {
    if p.is_null() {
        return;
    }
    let r = Box::from_raw(p);
    let n = r.width as usize * r.height as usize;
    for (ptr, len) in [(r.bgra, n * 4), (r.kept, n)] {
        if !ptr.is_null() {
            drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(ptr, len)));
        }
    }
}
