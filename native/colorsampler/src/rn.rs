//! 批量重命名的规则（C# RustApi.ApplyNameRule / HasInvalidFileNameChar）。按字符（Unicode 标量）计数。

use crate::ffi::{arg_string, guard, rs_string, rs_string_free, utf16, RsString};

/// 按 op 改写文件名主干：add（前缀 + 名 + 后缀）、remove-start/-end（删前/后 n 位）、
/// keep-start/-end（只留前/后 n 位）、replace-text（把 find 全部换成 replace）、
/// replace-start/-end（前/后 n 位换成 replace）。n 超过名长时按名长算。
pub fn apply(name: &str, op: &str, n: usize, prefix: &str, suffix: &str, find: &str, replace: &str) -> Option<String> {
    let chars: Vec<char> = name.chars().collect();
    let n = n.min(chars.len());
    let (head, tail) = (|k: usize| chars[..k].iter().collect::<String>(), |k: usize| chars[chars.len() - k..].iter().collect::<String>());
    Some(match op {
        "add" => format!("{prefix}{name}{suffix}"),
        "remove-start" => tail(chars.len() - n),
        "remove-end" => head(chars.len() - n),
        "keep-start" => head(n),
        "keep-end" => tail(n),
        "replace-text" if find.is_empty() => name.to_string(),
        "replace-text" => name.replace(find, replace),
        "replace-start" => format!("{replace}{}", tail(chars.len() - n)),
        "replace-end" => format!("{}{replace}", head(chars.len() - n)),
        _ => return None,
    })
}

/// Windows 文件名里不允许的字符：控制字符与 < > : " / \ | ? *。
pub fn has_invalid(name: &[u16]) -> bool {
    name.iter().any(|&c| c < 0x20 || "<>:\"/\\|?*".encode_utf16().any(|x| x == c))
}

/// 未知的 op 返回 null。
///
/// # Safety
/// 每个指针为 null（长度 0）或指向对应长度的 UTF-16。
#[no_mangle]
pub unsafe extern "C" fn rn_apply(
    name: *const u16, name_len: i32, op: *const u16, op_len: i32, n: i32,
    prefix: *const u16, prefix_len: i32, suffix: *const u16, suffix_len: i32,
    find: *const u16, find_len: i32, replace: *const u16, replace_len: i32,
) -> *mut RsString {
    let args = [(name, name_len), (op, op_len), (prefix, prefix_len), (suffix, suffix_len), (find, find_len), (replace, replace_len)]
        .map(|(p, l)| arg_string(p, l));
    guard(std::ptr::null_mut, || {
        apply(&args[0], &args[1], n.max(0) as usize, &args[2], &args[3], &args[4], &args[5]).map_or(std::ptr::null_mut(), |s| rs_string(&s))
    })
}

/// # Safety
/// `name` 为 null（长度 0）或指向 `len` 个 UTF-16 单元。
#[no_mangle]
pub unsafe extern "C" fn rn_has_invalid(name: *const u16, len: i32) -> i32 {
    has_invalid(utf16(name, len)) as i32
}

/// # Safety
/// `p` 为 null，或是 `rn_apply` 返回且尚未释放的指针。
#[no_mangle]
pub unsafe extern "C" fn rn_free_string(p: *mut RsString) {
    rs_string_free(p)
}
