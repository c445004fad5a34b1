//! colorsampler：JallaVo 的 Rust 核心（cdylib），由 src/RustApi.cs 与 src/Core/MediaCore.cs 经 P/Invoke 调用。
//! 约定见 C# 侧：文本为 UTF-16 + 字符数，结果结构体与各自的 free 函数成对，'!' 开头表示错误，null 表示「没有」。

mod ffi;
mod imgio;
mod quant;
mod webp;

pub mod anim;
pub mod ap;
pub mod audio;
pub mod bg;
pub mod compress;
pub mod fp;
pub mod ib;
pub mod ic;
pub mod icu;
pub mod ift;
pub mod ir;
pub mod it;
pub mod mc;
pub mod ni;
pub mod np;
pub mod px;
pub mod rc;
pub mod rn;
pub mod sc;
pub mod ttf;
pub mod ty;
pub mod video;
pub mod wm;
