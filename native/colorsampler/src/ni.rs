//! 数字图标的版式与文件名（C# RustApi.LayoutNumIcon / NumIconFileName）。

use crate::ffi::{arg_string, rs_string, rs_string_free, RsString};

/// C# 侧 `NiLayout`。Kind 0 = 文字（Cx, Baseline）；1 = 两个圆点（A/B 为圆心，R 为半径）；
/// 2 = 两个方块（A/B 为左上角，R 为边长）。
#[repr(C)]
#[derive(Default)]
pub struct NiLayout {
    kind: i32,
    cx: f32,
    baseline: f32,
    ax: f32,
    ay: f32,
    ar: f32,
    bx: f32,
    by: f32,
    br: f32,
}

/// 冒号的圆点 / 方块边长占图形大小的比例。
const DOT: f32 = 0.2;

/// 冒号排成上下两个点，两点间空隙 = size × gap%，整体居中；其他字符水平居中，
/// 按字体 ascent（负）/ descent 把字身垂直居中。宽高或大小不为正时排不出，返回 0。
///
/// # Safety
/// `out` 指向可写的 NiLayout。
#[no_mangle]
pub unsafe extern "C" fn ni_layout(
    ch: u32, width: i32, height: i32, size: f32, gap_percent: f32,
    square: i32, ascent: f32, descent: f32, out: *mut NiLayout,
) -> i32 {
    if width < 1 || height < 1 || !(size > 0.0) || out.is_null() {
        return 0;
    }
    let (cx, cy) = (width as f32 / 2.0, height as f32 / 2.0);
    let mut l = NiLayout { cx, baseline: cy - (ascent + descent) / 2.0, ..Default::default() };
    if ch == ':' as u32 {
        let (d, gap) = (size * DOT, size * gap_percent / 100.0);
        if square != 0 {
            (l.kind, l.ax, l.ay, l.ar) = (2, cx - d / 2.0, cy - gap / 2.0 - d, d);
            (l.bx, l.by, l.br) = (cx - d / 2.0, cy + gap / 2.0, d);
        } else {
            (l.kind, l.ax, l.ay, l.ar) = (1, cx, cy - gap / 2.0 - d / 2.0, d / 2.0);
            (l.bx, l.by, l.br) = (cx, cy + gap / 2.0 + d / 2.0, d / 2.0);
        }
    }
    *out = l;
    1
}

/// 文件名主干（不含扩展名）：数字本身，冒号为 colon_circle_<gap> / colon_square_<gap>，
/// % 为 percent，- 为 minus，其余为 u<码位>；背景 #rrggbbaa 不透明度非 0 时再加 _bg<rrggbbaa>。
///
/// # Safety
/// `bg` 为 null（长度 0）或指向 `bg_len` 个 UTF-16 单元。
#[no_mangle]
pub unsafe extern "C" fn ni_filename(ch: u32, square: i32, gap_percent: i32, bg: *const u16, bg_len: i32) -> *mut RsString {
    let mut name = match char::from_u32(ch) {
        Some(c @ '0'..='9') => c.to_string(),
        Some(':') => format!("colon_{}_{gap_percent}", if square != 0 { "square" } else { "circle" }),
        Some('%') => "percent".to_string(),
        Some('-') => "minus".to_string(),
        _ => format!("u{ch:04x}"),
    };
    let bg = arg_string(bg, bg_len);
    let hex = bg.strip_prefix('#').unwrap_or("");
    if hex.len() == 8 && hex.chars().all(|c| c.is_ascii_hexdigit()) && !hex.ends_with("00") {
        name += &format!("_bg{}", hex.to_ascii_lowercase());
    }
    rs_string(&name)
}

/// # Safety
/// `p` 为 null，或是 `ni_filename` 返回且尚未释放的指针。
#[no_mangle]
pub unsafe extern "C" fn ni_free_string(p: *mut RsString) {
    rs_string_free(p)
}
