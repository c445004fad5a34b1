//! 背景亮度分析（ib_*）：平均亮度、明亮像素占比、非黑像素占比与 256 级直方图。
//! 像素为直通 alpha 的 BGRA32（stride = w*4）。像素亮度为 R、G、B 的平均值（0–255），按铺在黑底上的
//! 样子乘以 alpha。
//! 结果为 IbResult，用 ib_free 释放；参数无效或没有参与统计的像素时返回 null。

use crate::ffi::guard;

/// 亮度高于此值算「白色」（页面：像素平均值 > 200 计入白色）。
const BRIGHT: f64 = 200.0;
/// 亮度高于此值算「非黑」（BT.601 的参考黑电平）。
const BLACK: f64 = 16.0;

/// C# 侧 `IbResult`：两个占比为百分数（0–100），Histogram 指向 256 个 i32。
#[repr(C)]
pub struct IbResult {
    average: i32,
    bright_ratio: f64,
    non_black_ratio: f64,
    counted: i64,
    histogram: *mut i32,
}

/// ignore_outside_circle 非 0 时只统计像素中心落在内切圆（圆心为图中心、半径为短边一半）里的像素。
///
/// # Safety
/// `src` 为 null，或指向至少 w*h*4 字节。
#[no_mangle]
pub unsafe extern "C" fn ib_analyze(src: *const u8, w: i32, h: i32, ignore_outside_circle: i32) -> *mut IbResult {
    let n = match (w.max(0) as usize).checked_mul(h.max(0) as usize).and_then(|n| n.checked_mul(4)) {
        Some(n) if n > 0 && !src.is_null() => n,
        _ => return std::ptr::null_mut(),
    };
    let px = std::slice::from_raw_parts(src, n);
    guard(std::ptr::null_mut, || {
        let (cx, cy, r) = (w as f64 / 2.0, h as f64 / 2.0, w.min(h) as f64 / 2.0);
        let mut hist = vec![0i32; 256].into_boxed_slice();
        let (mut sum, mut counted, mut bright, mut non_black) = (0f64, 0i64, 0i64, 0i64);
        for (i, p) in px.chunks_exact(4).enumerate() {
            let (x, y) = ((i % w as usize) as f64 + 0.5 - cx, (i / w as usize) as f64 + 0.5 - cy);
            if ignore_outside_circle != 0 && x * x + y * y > r * r {
                continue;
            }
            let l = (p[0] as f64 + p[1] as f64 + p[2] as f64) / 3.0 * p[3] as f64 / 255.0;
            hist[l.round() as usize] += 1;
            sum += l;
            counted += 1;
            bright += (l > BRIGHT) as i64;
            non_black += (l > BLACK) as i64;
        }
        if counted == 0 {
            return std::ptr::null_mut();
        }
        let pct = |k: i64| k as f64 * 100.0 / counted as f64;
        Box::into_raw(Box::new(IbResult {
            average: (sum / counted as f64).round() as i32,
            bright_ratio: pct(bright),
            non_black_ratio: pct(non_black),
            counted,
            histogram: Box::into_raw(hist) as *mut i32,
        }))
    })
}

/// # Safety
/// `p` 为 null 或 ib_analyze 返回的指针，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn ib_free(p: *mut IbResult) {
    if p.is_null() {
        return;
    }
    let r = Box::from_raw(p);
    if !r.histogram.is_null() {
        drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(r.histogram, 256)));
    }
}
