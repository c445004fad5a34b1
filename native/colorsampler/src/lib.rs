//! colorsampler：JallaVo 的 Rust 核心（cdylib），由 src/RustApi.cs 与 src/Core/MediaCore.cs 经 P/Invoke 调用。
//! 约定见 C# 侧：文本为 UTF-16 + 字符数，结果结构体与各自的 free 函数成对，'!' 开头表示错误，null 表示「没有」。

mod ffi;
mod imgio;
mod quant;
mod webp;

pub mod anim;
pub mod compress;
pub mod ift;
pub mod video;
