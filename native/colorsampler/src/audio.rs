//! 音频：f32 交织 PCM 的切片 / 合并 / 波形峰值，s16 转换与 WAV / AIFF 封装。
//! 结果为 AuBlob { data, len }（字节；f32 结果按本机字节序），用 au_free_blob 释放；参数无效时返回 null。

use crate::ffi::{blob, blob_free, guard, Blob};

/// # Safety
/// `p` 为 null（此时 n 应为 0），或指向至少 `n` 个 T。
unsafe fn slice<'a, T>(p: *const T, n: usize) -> Option<&'a [T]> {
    if n == 0 {
        Some(&[])
    } else if p.is_null() {
        None
    } else {
        Some(std::slice::from_raw_parts(p, n))
    }
}

fn f32_blob(v: &[f32]) -> *mut Blob {
    blob(v.iter().flat_map(|x| x.to_ne_bytes()).collect())
}

/// 秒 → 采样帧位置：四舍五入，夹在 [0, frames]；NaN 为 0。
#[no_mangle]
pub extern "C" fn au_sample_index(sec: f64, sample_rate: u32, frames: u32) -> i32 {
    let i = (sec * sample_rate as f64).round();
    if i.is_nan() || i <= 0.0 {
        0
    } else {
        i.min(frames as f64).min(i32::MAX as f64) as i32
    }
}

/// [start_sec, end_sec) 内的帧（交织 f32）；end 早于 start 时为空。
/// # Safety
/// `src` 指向 frames × channels 个 f32。
#[no_mangle]
pub unsafe extern "C" fn au_slice(src: *const f32, frames: u32, channels: u32, sample_rate: u32,
    start_sec: f64, end_sec: f64) -> *mut Blob {
    let ch = channels as usize;
    let Some(data) = slice(src, frames as usize * ch) else { return std::ptr::null_mut() };
    if ch == 0 {
        return std::ptr::null_mut();
    }
    guard(std::ptr::null_mut, || {
        let s = au_sample_index(start_sec, sample_rate, frames) as usize;
        let e = (au_sample_index(end_sec, sample_rate, frames) as usize).max(s);
        f32_blob(&data[s * ch..e * ch])
    })
}

/// 依次接起 count 段（每段 segs[i] 帧，交织 f32，首尾相连存放于 src）。
/// # Safety
/// `segs` 指向 count 个 u32；`src` 指向各段帧数之和 × channels 个 f32。
#[no_mangle]
pub unsafe extern "C" fn au_concat(src: *const f32, segs: *const u32, count: u32, channels: u32) -> *mut Blob {
    let Some(segs) = slice(segs, count as usize) else { return std::ptr::null_mut() };
    let ch = channels as usize;
    let total: usize = segs.iter().map(|&n| n as usize * ch).sum();
    let Some(data) = slice(src, total) else { return std::ptr::null_mut() };
    if ch == 0 {
        return std::ptr::null_mut();
    }
    guard(std::ptr::null_mut, || {
        let mut out = Vec::with_capacity(total);
        let mut at = 0;
        for &n in segs {
            let len = n as usize * ch;
            out.extend_from_slice(&data[at..at + len]);
            at += len;
        }
        f32_blob(&out)
    })
}

/// 视窗 [view_start, view_start + view_seconds) 分成 columns 列，每列所有声道的 [min, max]。
/// 结果为 columns 个 min 接 columns 个 max；视窗落在音频外的列为 0。
/// # Safety
/// `src` 指向 frames × channels 个 f32。
#[no_mangle]
pub unsafe extern "C" fn au_peaks(src: *const f32, frames: u32, channels: u32, columns: u32,
    sample_rate: u32, view_start_sec: f64, view_seconds: f64) -> *mut Blob {
    let ch = channels as usize;
    let Some(data) = slice(src, frames as usize * ch) else { return std::ptr::null_mut() };
    if ch == 0 || columns == 0 {
        return std::ptr::null_mut();
    }
    guard(std::ptr::null_mut, || {
        let cols = columns as usize;
        let (mut mins, mut maxs) = (vec![0f32; cols], vec![0f32; cols]);
        let per_col = view_seconds / cols as f64;
        for c in 0..cols {
            let t0 = view_start_sec + per_col * c as f64;
            let a = au_sample_index(t0, sample_rate, frames) as usize;
            // 放大到一列不足一帧时，至少取一帧
            let b = (au_sample_index(t0 + per_col, sample_rate, frames) as usize).max(a + 1).min(frames as usize);
            if a >= b {
                continue;
            }
            let part = &data[a * ch..b * ch];
            mins[c] = part.iter().copied().fold(f32::INFINITY, f32::min);
            maxs[c] = part.iter().copied().fold(f32::NEG_INFINITY, f32::max);
        }
        mins.extend_from_slice(&maxs);
        f32_blob(&mins)
    })
}

/// f32 交织 → s16 小端（先夹到 [-1, 1]）。
/// # Safety
/// `src` 指向 frames × channels 个 f32。
#[no_mangle]
pub unsafe extern "C" fn au_pcm16(src: *const f32, frames: u32, channels: u32) -> *mut Blob {
    let Some(data) = slice(src, frames as usize * channels as usize) else { return std::ptr::null_mut() };
    guard(std::ptr::null_mut, || {
        blob(data.iter().flat_map(|x| ((x.clamp(-1.0, 1.0) * 32767.0).round() as i16).to_le_bytes()).collect())
    })
}

/// s16 小端 PCM → 完整 RIFF/WAVE 文件。
/// # Safety
/// `pcm` 指向 `len` 字节。
#[no_mangle]
pub unsafe extern "C" fn au_wav(pcm: *const u8, len: u64, channels: u32, sample_rate: u32) -> *mut Blob {
    let Some(data) = slice(pcm, len as usize) else { return std::ptr::null_mut() };
    if channels == 0 || channels > u16::MAX as u32 || len > (u32::MAX - 36) as u64 {
        return std::ptr::null_mut();
    }
    guard(std::ptr::null_mut, || {
        let block = channels * 2;
        let mut out = Vec::with_capacity(44 + data.len());
        out.extend_from_slice(b"RIFF");
        out.extend_from_slice(&(36 + len as u32).to_le_bytes());
        out.extend_from_slice(b"WAVEfmt ");
        out.extend_from_slice(&16u32.to_le_bytes());
        out.extend_from_slice(&1u16.to_le_bytes()); // PCM
        out.extend_from_slice(&(channels as u16).to_le_bytes());
        out.extend_from_slice(&sample_rate.to_le_bytes());
        out.extend_from_slice(&(sample_rate * block).to_le_bytes());
        out.extend_from_slice(&(block as u16).to_le_bytes());
        out.extend_from_slice(&16u16.to_le_bytes());
        out.extend_from_slice(b"data");
        out.extend_from_slice(&(len as u32).to_le_bytes());
        out.extend_from_slice(data);
        blob(out)
    })
}

/// s16 小端 PCM → 完整 AIFF 文件（COMM + SSND，样本为大端）。
/// # Safety
/// `pcm` 指向 `len` 字节。
#[no_mangle]
pub unsafe extern "C" fn au_aiff(pcm: *const u8, len: u64, channels: u32, sample_rate: u32, frames: u32) -> *mut Blob {
    let Some(data) = slice(pcm, len as usize) else { return std::ptr::null_mut() };
    if channels == 0 || channels > i16::MAX as u32 || len > (u32::MAX - 46) as u64 {
        return std::ptr::null_mut();
    }
    guard(std::ptr::null_mut, || {
        let mut out = Vec::with_capacity(54 + data.len());
        out.extend_from_slice(b"FORM");
        out.extend_from_slice(&(46 + len as u32).to_be_bytes());
        out.extend_from_slice(b"AIFFCOMM");
        out.extend_from_slice(&18u32.to_be_bytes());
        out.extend_from_slice(&(channels as u16).to_be_bytes());
        out.extend_from_slice(&frames.to_be_bytes());
        out.extend_from_slice(&16u16.to_be_bytes());
        out.extend_from_slice(&extended(sample_rate));
        out.extend_from_slice(b"SSND");
        out.extend_from_slice(&(8 + len as u32).to_be_bytes());
        out.extend_from_slice(&[0; 8]); // offset, blockSize
        for s in data.chunks_exact(2) {
            out.extend_from_slice(&[s[1], s[0]]);
        }
        blob(out)
    })
}

/// 整数采样率 → 80 位扩展精度浮点（AIFF COMM 的 sampleRate）。
fn extended(rate: u32) -> [u8; 10] {
    let mut out = [0u8; 10];
    if rate == 0 {
        return out;
    }
    let shift = rate.leading_zeros();
    out[..2].copy_from_slice(&((16383 + 31 - shift) as u16).to_be_bytes());
    out[2..].copy_from_slice(&((rate as u64) << (32 + shift)).to_be_bytes());
    out
}

/// # Safety
/// `p` 为 null，或是本模块返回且尚未释放的结果。
#[no_mangle]
pub unsafe extern "C" fn au_free_blob(p: *mut Blob) {
    blob_free(p)
}
