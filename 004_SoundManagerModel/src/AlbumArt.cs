using System;
using System.ComponentModel.DataAnnotations;

namespace SoundManager.Model
{
    /// <summary>
    /// 专辑封面数据模型
    /// </summary>
    public class AlbumArt
    {
        /// <summary>
        /// 主键ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 音效库ID（用于区分不同音效库的封面）
        /// </summary>
        public int SoundLibraryId { get; set; }

        /// <summary>
        /// 音效库导航属性
        /// </summary>
        public SoundLibrary? SoundLibrary { get; set; }

        /// <summary>
        /// 封面文件的哈希值
        /// </summary>
        public string Hash { get; set; } = string.Empty;

        /// <summary>
        /// 图像宽度
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// 图像高度
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// 封面文件数据
        /// </summary>
        public byte[] Data { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }
}
