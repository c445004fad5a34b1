//! 序列帧播放器（fp_*）：按文件名末尾数字排出播放计划、缺帧统计，以及播放/步进/定位的下标计算。
//! 编号：文件名（去扩展名）末尾的十进制数字；没有数字记 -1，排在末尾。缺帧段为 (From, To, Missing)：
//! From、To 是相邻的两个已有编号，中间缺 Missing 帧。

use crate::ffi::guard;

/// C# `FpPlanRaw`（顺序布局）。Numbers[i] 是 Order[i] 那张的编号。
#[repr(C)]
pub struct FpPlan {
    count: i32,
    order: *mut i32,
    numbers: *mut i32,
    min: i32,
    max: i32,
    missing: i32,
    unnumbered: i32,
    pad_width: i32,
    gap_count: i32,
    gaps: *mut i32,
}

/// C# `FpStatsRaw`（顺序布局）。
#[repr(C)]
pub struct FpStats {
    min: i32,
    max: i32,
    missing: i32,
    unnumbered: i32,
    pad_width: i32,
    gap_count: i32,
    gaps: *mut i32,
}

/// 统计结果：(min, max, missing, unnumbered, gaps[From, To, Missing]…)；没有编号时 min = max = -1。
fn analyze(nums: &[i32]) -> (i32, i32, i32, i32, Vec<i32>) {
    let mut have: Vec<i32> = nums.iter().copied().filter(|&n| n >= 0).collect();
    have.sort_unstable();
    have.dedup();
    let unnumbered = nums.iter().filter(|&&n| n == -1).count() as i32;
    let mut gaps = Vec::new();
    let mut missing = 0;
    for w in have.windows(2) {
        if w[1] - w[0] > 1 {
            gaps.extend([w[0], w[1], w[1] - w[0] - 1]);
            missing += w[1] - w[0] - 1;
        }
    }
    let (min, max) = (*have.first().unwrap_or(&-1), *have.last().unwrap_or(&-1));
    (min, max, missing, unnumbered, gaps)
}

fn digits(n: i32) -> i32 {
    n.max(0).to_string().len() as i32
}

/// 文件名末尾编号及其位数；没有数字或超出 i32 时为 (-1, 0)。
fn number_of(name: &str) -> (i32, i32) {
    let stem = match name.rfind('.') {
        Some(i) if i > 0 => &name[..i],
        _ => name,
    };
    let tail = stem.len() - stem.bytes().rev().take_while(u8::is_ascii_digit).count();
    let d = &stem[tail..];
    match d.parse::<i32>() {
        Ok(n) if !d.is_empty() => (n, d.len() as i32),
        _ => (-1, 0),
    }
}

fn leak(v: Vec<i32>) -> *mut i32 {
    Box::into_raw(v.into_boxed_slice()) as *mut i32
}

unsafe fn unleak(p: *mut i32, n: i32) {
    if !p.is_null() {
        drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(p, n.max(0) as usize)));
    }
}

/// 文件名（UTF-8，相邻两名之间一个 0 字节）→ 播放计划：有编号的按编号升序（同号保持原顺序），无编号的按原顺序排在末尾。
/// 位宽取文件名里最长的数字位数与最大编号位数中较大者。
///
/// # Safety
/// `data` 为 null（此时 len 应为 0），或指向至少 len 字节。
#[no_mangle]
pub unsafe extern "C" fn fp_plan(data: *const u8, len: i32) -> *mut FpPlan {
    let bytes = if data.is_null() || len <= 0 { &[][..] } else { std::slice::from_raw_parts(data, len as usize) };
    guard(std::ptr::null_mut, || {
        let parsed: Vec<(i32, i32)> = if bytes.is_empty() {
            Vec::new()
        } else {
            bytes.split(|&b| b == 0).map(|n| number_of(&String::from_utf8_lossy(n))).collect()
        };
        let mut order: Vec<i32> = (0..parsed.len() as i32).collect();
        order.sort_by_key(|&i| {
            let n = parsed[i as usize].0;
            (n < 0, n)
        });
        let numbers: Vec<i32> = order.iter().map(|&i| parsed[i as usize].0).collect();
        let (min, max, missing, unnumbered, gaps) = analyze(&numbers);
        let pad = parsed.iter().map(|p| p.1).max().unwrap_or(0).max(digits(max));
        Box::into_raw(Box::new(FpPlan {
            count: order.len() as i32,
            order: leak(order),
            numbers: leak(numbers),
            min,
            max,
            missing,
            unnumbered,
            pad_width: pad,
            gap_count: gaps.len() as i32 / 3,
            gaps: leak(gaps),
        }))
    })
}

/// # Safety
/// `p` 为 null，或是 `fp_plan` 返回且尚未释放的指针。
#[no_mangle]
pub unsafe extern "C" fn fp_free_plan(p: *mut FpPlan) {
    if p.is_null() {
        return;
    }
    let p = Box::from_raw(p);
    unleak(p.order, p.count);
    unleak(p.numbers, p.count);
    unleak(p.gaps, p.gap_count * 3);
}

/// 只按编号统计（-1 记为无编号，其他负数如手动新增的帧不计）。位宽为最大编号的位数。
///
/// # Safety
/// `nums` 为 null（此时 len 应为 0），或指向至少 len 个 i32。
#[no_mangle]
pub unsafe extern "C" fn fp_stats(nums: *const i32, len: i32) -> *mut FpStats {
    let nums = if nums.is_null() || len <= 0 { &[][..] } else { std::slice::from_raw_parts(nums, len as usize) };
    guard(std::ptr::null_mut, || {
        let (min, max, missing, unnumbered, gaps) = analyze(nums);
        Box::into_raw(Box::new(FpStats {
            min,
            max,
            missing,
            unnumbered,
            pad_width: digits(max),
            gap_count: gaps.len() as i32 / 3,
            gaps: leak(gaps),
        }))
    })
}

/// # Safety
/// `p` 为 null，或是 `fp_stats` 返回且尚未释放的指针。
#[no_mangle]
pub unsafe extern "C" fn fp_free_stats(p: *mut FpStats) {
    if p.is_null() {
        return;
    }
    let p = Box::from_raw(p);
    unleak(p.gaps, p.gap_count * 3);
}

/// 播放的下一帧：cur + step；越过末尾时循环回 0，不循环返回 -1。没有帧时 -1。
#[no_mangle]
pub extern "C" fn fp_next(cur: i32, len: i32, step: i32, loop_mode: i32) -> i32 {
    if len <= 0 {
        return -1;
    }
    let next = cur.max(0) as i64 + step.max(1) as i64;
    if next < len as i64 {
        next as i32
    } else if loop_mode != 0 {
        0
    } else {
        -1
    }
}

/// 手动步进 delta 次、每次 step 帧，停在首尾帧。没有帧时 -1。
#[no_mangle]
pub extern "C" fn fp_step(cur: i32, len: i32, step: i32, delta: i32) -> i32 {
    if len <= 0 {
        return -1;
    }
    (cur as i64 + delta as i64 * step.max(1) as i64).clamp(0, len as i64 - 1) as i32
}

/// 百分比（0..100）→ 帧下标，四舍五入并限定在 0..len-1。
#[no_mangle]
pub extern "C" fn fp_seek(percent: f32, len: i32) -> i32 {
    if len <= 0 || percent.is_nan() {
        return 0;
    }
    ((percent.clamp(0.0, 100.0) as f64 / 100.0 * (len - 1) as f64).round() as i32).clamp(0, len - 1)
}

/// 按 step 抽帧时，当前帧是第几张显示的帧、共显示几张：高 32 位 cur/step，低 32 位 ceil(len/step)。
#[no_mangle]
pub extern "C" fn fp_shown(cur: i32, len: i32, step: i32) -> i64 {
    let step = step.max(1) as i64;
    let shown = cur.max(0) as i64 / step;
    let total = (len.max(0) as i64 + step - 1) / step;
    shown << 32 | (total & 0xFFFF_FFFF)
}
