//! 加水印的打点（wm_*）：按密度在整张图上铺网格点，不透明度换成 0~1 的 alpha。
//! 结果为 WmPlan { count, alpha, points }（points 为 x, y 交错的 float），用 wm_free_plan 释放；尺寸无效时返回 null。

use crate::ffi::guard;

/// C# 侧 `WmPlan { int Count; float Alpha; IntPtr Points; }`。
#[repr(C)]
pub struct WmPlan {
    count: i32,
    alpha: f32,
    points: *mut f32,
}

/// 密度 d%：长边上铺 round(d/10) 个（至少 1 个）格，格距 = 长边 / 格数；
/// 点在每格中心，横竖按同一格距铺满整张图。例：200×100、密度 50 → 格距 40，5×3 = 15 个点。
#[no_mangle]
pub extern "C" fn wm_plan(width: i32, height: i32, density_percent: f32, opacity_percent: f32) -> *mut WmPlan {
    if width <= 0 || height <= 0 {
        return std::ptr::null_mut();
    }
    guard(std::ptr::null_mut, || {
        let (w, h) = (width as f32, height as f32);
        let n = (density_percent / 10.0).round().clamp(1.0, 10.0);
        let step = w.max(h) / n;
        let (cols, rows) = ((w / step).ceil() as usize, (h / step).ceil() as usize);
        let mut pts = Vec::with_capacity(cols * rows * 2);
        for j in 0..rows {
            for i in 0..cols {
                pts.extend([(i as f32 + 0.5) * step, (j as f32 + 0.5) * step]);
            }
        }
        let alpha = (opacity_percent / 100.0).clamp(0.0, 1.0);
        let count = (pts.len() / 2) as i32;
        let points = Box::into_raw(pts.into_boxed_slice()) as *mut f32;
        Box::into_raw(Box::new(WmPlan { count, alpha, points }))
    })
}

/// # Safety
/// `p` 为 null 或 wm_plan 的结果，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn wm_free_plan(p: *mut WmPlan) {
    if p.is_null() {
        return;
    }
    let plan = Box::from_raw(p);
    drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(plan.points, plan.count as usize * 2)));
}
