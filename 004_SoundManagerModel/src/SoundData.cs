/*
 * Models the sound catalogue as a tree: a library may point at a root folder, each folder links to
 * its parent and children and holds its sounds, and each sound points back to its folder and may
 * reference album art. Full paths are not stored per sound; Sound.GetFullPath asks its folder,
 * which recurses up the Parent chain and combines names onto the root's path. This works only when
 * SoundFolder and every Parent up to the root are loaded. Sounds also carry audio format, tag
 * metadata, waveform preview state and file availability flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SoundManager.Model
{
    /// <summary>
    /// Generation state for Sound.WaveformPreview; a new Sound starts at None.
    /// </summary>
    public enum WaveformPreviewStatus
    {
        None = 0,
        Pending = 1,
        Ready = 2,
        Failed = 3
    }

    public class SoundLibrary
    {
        public int Id { get; set; }
        /// <summary>
        /// default! leaves Name null on a new instance despite its non-nullable type, so it has to
        /// be assigned.
        /// </summary>
        public string Name { get; set; } = default!;
        /// <summary>
        /// Nullable, so a library can exist without a root folder.
        /// </summary>
        public int? RootFolderId { get; set; }
        public SoundFolder? RootFolder { get; set; }
    }

    public class SoundFolder
    {
        public int Id { get; set; }
        public string Name { get; set; } = default!;
        public string Path { get; set; } = string.Empty;
        public int SoundCount { get; set; }
        public long SoundTotalSize { get; set; }
        public DateTime UpdateTime { get; set; }
        public ICollection<Sound> Sounds { get; set; } = new List<Sound>();
        /// <summary>
        /// IsRoot reads only this id, so a folder with ParentId set but Parent not loaded fails at
        /// Parent! in GetFullPath with a NullReferenceException.
        /// </summary>
        public int? ParentId { get; set; }
        public SoundFolder? Parent { get; set; }
        public ICollection<SoundFolder> Children { get; set; } = new List<SoundFolder>();

        /// <summary>
        /// 判断是否是根文件夹
        /// 根文件夹的标志：ParentId == null
        /// </summary>
        public bool IsRoot => ParentId == null;

        /// <summary>
        /// 获取文件夹的完整路径
        /// </summary>
        public string GetFullPath()
        {
            // The root folder's Name holds its absolute path. A trailing separator is trimmed so
            // that, for example, "D:\Sfx\" becomes "D:\Sfx" before children are combined onto it;
            // a drive or file system root such as "D:\" or "/" keeps its separator.
            if (IsRoot)
            {
                // 根文件夹返回去除末尾分隔符的Name
                return System.IO.Path.TrimEndingDirectorySeparator(Name);
            }
            else
            {
                // 子文件夹拼接父文件夹的路径和当前名称
                return System.IO.Path.Combine(Parent!.GetFullPath(), Name);
            }
        }
    }
    /// <summary>
    /// Example of GetFullPath on Windows: a root folder "E:\Audio\" with a child "Rain" and a sound
    /// named "drop.wav" gives "E:\Audio\Rain\drop.wav".
    /// </summary>
    public class Sound
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SoundFolderId { get; set; }
        /// <summary>
        /// null! marks the navigation as required, but GetFullPath still checks it because it can
        /// be null at run time.
        /// </summary>
        public SoundFolder SoundFolder { get; set; } = null!;
        public TimeSpan Duration { get; set; }
        public int Channels { get; set; }
        public int SampleRate { get; set; }
        public int SampleBit { get; set; }
        public string Format { get; set; } = null!;
        public string? Title { get; set; }
        public string? Subtitle { get; set; }
        public string? Album { get; set; }
        public string? AlbumArtists { get; set; }
        public string? Artists { get; set; }
        public string? Composers { get; set; }
        public string? Genres { get; set; }
        public string? Grouping { get; set; }
        public string? Comment { get; set; }
        public string? Copyright { get; set; }
        /// <summary>
        /// Null when the sound has no album art.
        /// </summary>
        public int? AlbumArtId { get; set; }
        public AlbumArt? AlbumArt { get; set; }
        public byte[]? WaveformPreview { get; set; }
        public WaveformPreviewStatus WaveformPreviewStatus { get; set; } = WaveformPreviewStatus.None;
        public DateTime? WaveformPreviewUpdatedAt { get; set; }
        
        // 文件状态标记
        /// <summary>
        /// 文件是否缺失（文件已记录但无法寻迹到文件）
        /// </summary>
        public bool IsMissing { get; set; }
        
        /// <summary>
        /// 文件缺失检测时间
        /// </summary>
        public DateTime? MissingDetectedAt { get; set; }
        
        /// <summary>
        /// 文件是否不可用（可以寻迹到文件但无法访问）
        /// </summary>
        public bool IsUnavailable { get; set; }
        
        /// <summary>
        /// 文件不可用检测时间
        /// </summary>
        public DateTime? UnavailableDetectedAt { get; set; }
        
        /// <summary>
        /// 文件不可用原因（如"访问被拒绝"、"文件被占用"等）
        /// </summary>
        public string? UnavailableReason { get; set; }
        
        /// <summary>
        /// 文件大小（字节）
        /// </summary>
        public long Size { get; set; }
        
        /// <summary>
        /// 文件创建时间
        /// </summary>
        public DateTime CreationTime { get; set; }
        
        /// <summary>
        /// 文件最后写入时间
        /// </summary>
        public DateTime LastWriteTime { get; set; }

        /// <summary>
        /// 从SoundFolder链接到SoundLibrary，生成音效的完整路径
        /// </summary>
        public string GetFullPath()
        {
            // 检查 SoundFolder 是否为 null
            if (SoundFolder == null)
            {
                // The same message goes to the console and into the exception, so no partial path
                // is ever returned.
                Console.WriteLine("无法生成路径：Sound的SoundFolder为null");
                throw new InvalidOperationException("无法生成路径：Sound的SoundFolder为null");
            }

            // 拼接路径：SoundFolder 的完整路径 + 文件名
            return Path.Combine(SoundFolder.GetFullPath(), Name);
        }
    }




}
