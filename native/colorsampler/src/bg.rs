//! 图标放到背景上（bg_*）：按大小百分比与圆角百分比算出图标在背景中央的位置。

/// C# 侧 `BgLayout { float IconW, IconH, X, Y, Radius; }`。
#[repr(C)]
pub struct BgLayout {
    icon_w: f32,
    icon_h: f32,
    x: f32,
    y: f32,
    radius: f32,
}

/// 图标等比缩放到长边为背景短边的 sizePercent%，居中；圆角半径为图标短边一半的 radiusPercent%
/// （100% 为胶囊 / 圆）。尺寸无效或 out 为 null 时返回 0，成功返回 1。
///
/// # Safety
/// `out` 为 null，或指向可写的 BgLayout。
#[no_mangle]
pub unsafe extern "C" fn bg_layout(
    bg_w: i32, bg_h: i32, icon_w: i32, icon_h: i32, size_percent: f32, radius_percent: f32, out: *mut BgLayout,
) -> i32 {
    if out.is_null() || bg_w <= 0 || bg_h <= 0 || icon_w <= 0 || icon_h <= 0 || !(size_percent > 0.0) {
        return 0;
    }
    let side = bg_w.min(bg_h) as f64 * size_percent as f64 / 100.0;
    let long = icon_w.max(icon_h) as f64;
    let (w, h) = (icon_w as f64 * side / long, icon_h as f64 * side / long);
    *out = BgLayout {
        icon_w: w as f32,
        icon_h: h as f32,
        x: ((bg_w as f64 - w) / 2.0) as f32,
        y: ((bg_h as f64 - h) / 2.0) as f32,
        radius: (w.min(h) / 2.0 * radius_percent.clamp(0.0, 100.0) as f64 / 100.0) as f32,
    };
    1
}
