//! 图片 ↔ PDF 的排序、页高与文件名（C# RustApi.OrderPdfImages / PdfPageHeightMm / PdfOutputName / PdfPageName / PdfRasterSize）。

use crate::anim::natural;
use crate::ffi::{arg_string, guard, rs_string, rs_string_free, RsString};

/// C# 侧 `PxOrderRaw`：Count 个 int 下标。
#[repr(C)]
pub struct PxOrder {
    count: i32,
    order: *mut i32,
}

/// 按文件名自然序排列；同名（不分大小写）且同大小的视为同一张图，只留第一次出现的。
pub fn order(names: &[String], sizes: &[f64]) -> Vec<i32> {
    let mut idx: Vec<usize> = (0..names.len().min(sizes.len())).collect();
    idx.sort_by(|&i, &j| natural(&names[i], &names[j]));
    let mut out: Vec<usize> = Vec::with_capacity(idx.len());
    for i in idx {
        if !out.iter().any(|&k| names[k].to_lowercase() == names[i].to_lowercase() && sizes[k] == sizes[i]) {
            out.push(i);
        }
    }
    out.into_iter().map(|i| i as i32).collect()
}

/// `name_data`：以 0 分隔的 UTF-8 文件名，共 n 个；`sizes`：n 个 double 字节数。
///
/// # Safety
/// 指针指向对应长度的数据（n 为 0 时可为 null）。
#[no_mangle]
pub unsafe extern "C" fn px_order(name_data: *const u8, name_len: i32, sizes: *const f64, n: i32) -> *mut PxOrder {
    let n = n.max(0) as usize;
    let bytes = if name_data.is_null() || name_len <= 0 { &[][..] } else { std::slice::from_raw_parts(name_data, name_len as usize) };
    let sizes = if sizes.is_null() { &[][..] } else { std::slice::from_raw_parts(sizes, n) };
    guard(std::ptr::null_mut, || {
        let names: Vec<String> = if n == 0 { Vec::new() } else { bytes.split(|&b| b == 0).map(|s| String::from_utf8_lossy(s).into_owned()).collect() };
        let v = order(&names, sizes).into_boxed_slice();
        let count = v.len() as i32;
        Box::into_raw(Box::new(PxOrder { count, order: Box::into_raw(v) as *mut i32 }))
    })
}

/// # Safety
/// `p` 为 null，或是 `px_order` 返回且尚未释放的指针。
#[no_mangle]
pub unsafe extern "C" fn px_free_order(p: *mut PxOrder) {
    if p.is_null() {
        return;
    }
    let o = Box::from_raw(p);
    drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(o.order, o.count as usize)));
}

/// 图片铺满页宽时的高度（与 page_w 同单位）；尺寸不为正时为 0。
#[no_mangle]
pub extern "C" fn px_page_height(img_w: f32, img_h: f32, page_w: f32) -> f32 {
    if img_w > 0.0 && img_h > 0.0 { page_w * img_h / img_w } else { 0.0 }
}

fn stem(name: &str) -> &str {
    match name.rfind('.') {
        Some(i) if i > 0 => &name[..i],
        _ => name,
    }
}

/// 合成的 PDF 名：一张图为「图名.pdf」，多张为「base_张数.pdf」。
///
/// # Safety
/// `base` 为 null（长度 0）或指向 `base_len` 个 UTF-16 单元。
#[no_mangle]
pub unsafe extern "C" fn px_pdf_name(base: *const u16, base_len: i32, count: i32) -> *mut RsString {
    let base = arg_string(base, base_len);
    rs_string(&if count > 1 { format!("{}_{count}.pdf", stem(&base)) } else { format!("{}.pdf", stem(&base)) })
}

/// PDF 第 page 页（从 1 起）导出的 PNG 名：「base_001.png」。
///
/// # Safety
/// 同 `px_pdf_name`。
#[no_mangle]
pub unsafe extern "C" fn px_page_name(base: *const u16, base_len: i32, page: i32) -> *mut RsString {
    rs_string(&format!("{}_{page:03}.png", arg_string(base, base_len)))
}

/// # Safety
/// `p` 为 null，或是 px_pdf_name / px_page_name 返回且尚未释放的指针。
#[no_mangle]
pub unsafe extern "C" fn px_free_string(p: *mut RsString) {
    rs_string_free(p)
}

/// 页面（pt）按 scale 栅格化的像素宽高（与 PDFium 渲染一样向下取整）：高 32 位为宽，低 32 位为高，各至少 1。
#[no_mangle]
pub extern "C" fn px_raster(w_pt: f32, h_pt: f32, scale: f32) -> i64 {
    let px = |v: f32| ((v * scale) as i64).max(1);
    (px(w_pt) << 32) | px(h_pt)
}
