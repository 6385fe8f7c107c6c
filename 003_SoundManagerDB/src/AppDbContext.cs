/*
 * Entity Framework Core context for a SQLite database, exposed as a lazily built, process-wide
 * Instance whose creation applies migrations, makes sure one AppState row exists and switches LIKE
 * to case-insensitive mode. DbPath must be set before Instance is first read, because
 * OnConfiguring builds the file path from it. Full-text search uses an FTS5 trigram table over the
 * Sound text columns. EnsureFtsTable creates it on first need and fills it with
 * RebuildSoundFtsIndex, after which QueryFtsMatchIds, SoundsFtsMatch and SoundsFtsExclude can
 * query it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using SoundManager.Model;
using System.Linq;


namespace SoundManager.DB;

/// <summary>
/// 数据库上下文
/// </summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// FTS5虚拟表名
    /// </summary>
    public const string FtsTableName = "SoundFts";

    /// <summary>
    /// 创建全局唯一的数据库上下文
    /// </summary>
    public static AppDbContext Instance => _lazyInstance.Value;

    /// <summary>
    /// 数据库文件夹路径
    /// </summary>
    public static string DbPath = null!;

    /// <summary>
    /// Static, so one successful check covers every context instance in the process; it is only set
    /// once the table is known to exist.
    /// </summary>
    private static volatile bool _ftsTableEnsured;

    /// <summary>
    /// 懒加载实例
    /// </summary>
    private static readonly Lazy<AppDbContext> _lazyInstance = new(CreateInstance);

    /// <summary>
    /// 创建外部实例
    /// </summary>
    /// <returns></returns>
    private static AppDbContext CreateInstance()
    {
        // Lazy runs this factory once in its default thread-safe mode, so every caller of Instance
        // sees a context that has already been initialized.
        var context = new AppDbContext();

        context.Init();

        return context;
    }

    /// <summary>
    /// 无参构造函数
    /// </summary>
    public AppDbContext()
    {
    }

    /// <summary>
    /// 应用程序状态表
    /// </summary>
    public AppState AppState { get; set; } = null!;

    /// <summary>
    /// 应用程序状态表集合
    /// </summary>
    public DbSet<AppState> AppStates { get; set; } = null!;

    /// <summary>
    /// 高级声音搜索设置模板表
    /// </summary>
    public DbSet<AudioTermSettings> AudioTermSettings { get; set; } = null!;

    /// <summary>
    /// 首选项设置表
    /// </summary>
    public DbSet<AudioUserSettings> AudioUserSettings { get; set; } = null!;

    /// <summary>
    /// 播放器历史记录表
    /// </summary>
    public DbSet<PlaybackHistoryItem> PlaybackHistoryItems { get; set; } = null!;

    /// <summary>
    /// 声音资源库表
    /// </summary>
    public DbSet<SoundLibrary> SoundLibraries { get; set; } = null!;

    /// <summary>
    /// 声音资源库文件夹表
    /// </summary>
    public DbSet<SoundFolder> SoundFolders { get; set; } = null!;

    /// <summary>
    /// 声音信息表
    /// </summary>
    public DbSet<Sound> Sounds { get; set; } = null!;

    /// <summary>
    /// 专辑图片表
    /// </summary>
    public DbSet<AlbumArt> AlbumArts { get; set; } = null!;

    /// <summary>
    /// 初始化方法
    /// </summary>
    private void Init()
    {
        // Pending migrations are applied first, because the AppStates query below needs the schema
        // to exist.
        Database.Migrate();

        EnsureDefaultAppState();

        ConfigureCaseInsensitiveLike();
    }

    /// <summary>
    /// 配置 SQLite 的 LIKE 转 GLOB 为大小写不敏感
    /// </summary>
    private void ConfigureCaseInsensitiveLike()
    {
        Database.ExecuteSqlRaw("PRAGMA case_sensitive_like = OFF");
    }

    /// <summary>
    /// 确保 FTS5 虚拟表存在（首次搜索时调用一次）
    /// 表不存在时按实体模型的表名与列名创建，并重建索引
    /// </summary>
    public void EnsureFtsTable()
    {
        if (_ftsTableEnsured)
        {
            return;
        }

        bool tableExists;
        try
        {
            // LIMIT 0 tests whether the table exists without reading any rows; any exception here
            // is treated as a missing table.
            Database.ExecuteSqlRaw($"SELECT * FROM {FtsTableName} LIMIT 0");
            tableExists = true;
        }
        catch
        {
            tableExists = false;
        }

        if (tableExists)
        {
            _ftsTableEnsured = true;
            return;
        }

        // 从实体模型获取表名与列名
        var entityType = Model.FindEntityType(typeof(Sound))!;
        // Table and column names come from the EF model, so the FTS definition follows the Sound
        // mapping rather than hard-coded names.
        var tableName = entityType.GetTableName();
        // The null-forgiving operator assumes every listed property is mapped on Sound; an
        // unmapped name throws here.
        string Column(string propertyName) => entityType.FindProperty(propertyName)!.GetColumnName();

        // FTS 表不存在，创建
        Database.ExecuteSqlRaw($@"CREATE VIRTUAL TABLE {FtsTableName} USING fts5(
    {Column("Name")}, {Column("Title")}, {Column("Subtitle")}, {Column("Album")},
    {Column("AlbumArtists")}, {Column("Artists")}, {Column("Composers")},
    {Column("Genres")}, {Column("Grouping")}, {Column("Comment")}, {Column("Copyright")},
    content='{tableName}', content_rowid='{Column("Id")}',
    tokenize='trigram'
)");

        // 重建索引（同步现有数据）
        RebuildSoundFtsIndex();

        // The flag is set only after creation and rebuild succeed, so a failure above leaves it
        // false and the next call tries again.
        _ftsTableEnsured = true;
    }

    /// <summary>
    /// 重建 Sound FTS5 索引
    /// </summary>
    public void RebuildSoundFtsIndex()
    {
        // The FTS5 'rebuild' command repopulates the index from the content table. A newly created
        // external-content table holds no entries, so existing Sounds are invisible to MATCH until
        // this runs.
        Database.ExecuteSqlRaw("INSERT INTO SoundFts(SoundFts) VALUES('rebuild')");
    }

    /// <summary>
    /// 查询 FTS5 匹配的 SoundId 列表（外部使用）
    /// </summary>
    public List<int> QueryFtsMatchIds(string matchExpr)
    {
        var ids = new List<int>();
        // The connection is the context's own: it is opened and closed through the context, never
        // disposed here.
        var connection = Database.GetDbConnection();
        // The context opens the connection explicitly so the reader below has a live connection;
        // CloseConnection at the end balances this call.
        Database.OpenConnection();
        using var command = connection.CreateCommand();
        // Only the constant table name is interpolated. The search expression goes in as a
        // parameter, so its FTS5 syntax is read by MATCH rather than by the SQL parser.
        command.CommandText = $"SELECT rowid FROM {FtsTableName} WHERE {FtsTableName} MATCH @match";
        var param = command.CreateParameter();
        param.ParameterName = "@match";
        param.Value = matchExpr;
        command.Parameters.Add(param);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // FTS rowids equal Sound.Id through content_rowid; if nothing matches, an empty list
            // is returned.
            ids.Add(reader.GetInt32(0));
        }
        reader.Close();
        Database.CloseConnection();
        return ids;
    }

    /// <summary>
    /// IQueryable: 使用 FTS MATCH 查询 Sound
    /// </summary>
    public IQueryable<Sound> SoundsFtsMatch(string matchExpr)
    {
        // In the interpolated string, {{0}} becomes {0}, which FromSqlRaw binds to matchExpr as a
        // parameter. The result is a composable query that runs only when enumerated, and it
        // depends on the SoundFts table that only EnsureFtsTable creates.
        return Sounds.FromSqlRaw($"SELECT s.* FROM Sounds s WHERE s.Id IN (SELECT rowid FROM SoundFts WHERE SoundFts MATCH {{0}})", matchExpr);
    }

    /// <summary>
    /// IQueryable: 使用 FTS MATCH 排除 Sound
    /// </summary>
    public IQueryable<Sound> SoundsFtsExclude(string matchExpr)
    {
        // This is the complement of SoundsFtsMatch: with Ids 1, 2 and 3 where only 2 matches, it
        // returns 1 and 3.
        return Sounds.FromSqlRaw($"SELECT s.* FROM Sounds s WHERE s.Id NOT IN (SELECT rowid FROM SoundFts WHERE SoundFts MATCH {{0}})", matchExpr);
    }

    /// <summary>
    /// 确保应用程序状态表存在默认记录
    /// </summary>
    private void EnsureDefaultAppState()
    {
        // Only the first row is used. A new row is added only when the table is empty, so repeated
        // startups reuse the same state record.
        AppState = AppStates.FirstOrDefault()!;
        if (AppState is null)
        {
            AppState = new AppState
            {
                LanguageType = LanguageTypeResolver.ResolveFromCurrentCulture()
            };

            AppStates.Add(AppState);

            // SaveChanges writes the new row, so later loads find it with FirstOrDefault.
            SaveChanges();
        }
    }

    /// <summary>
    /// 使用Sqlite数据库提供程序
    /// </summary>
    /// <param name="optionsBuilder"></param>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // A null DbPath falls back to "", which puts SoundManageDB.db in the working directory; a
        // DbPath of db gives db joined with SoundManageDB.db by the platform separator.
        var connectionString = Path.Combine(DbPath ?? "", "SoundManageDB.db");
        optionsBuilder.UseSqlite($"Data Source={connectionString}");
    }

    /// <summary>
    /// This defines the relationships. Deleting a folder cascades to its child folders and their
    /// sounds; deleting a root folder or an album art only clears the references to it; deleting a
    /// library removes its album art.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // SoundLibrary -> SoundFolder(根目录)
        modelBuilder.Entity<SoundLibrary>()
            .HasOne(l => l.RootFolder)
            .WithOne()
            .HasForeignKey<SoundLibrary>(l => l.RootFolderId)
            .OnDelete(DeleteBehavior.SetNull);

        // SoundFolder -> SoundFolder(父子关系)
        modelBuilder.Entity<SoundFolder>()
            .HasOne(f => f.Parent)
            .WithMany(f => f.Children)
            .HasForeignKey(f => f.ParentId)
            .OnDelete(DeleteBehavior.Cascade);

        // Sound -> SoundFolder
        // 实体/数据库设置 - 转换 - 声音长度设置转换来保存至数据库
        modelBuilder.Entity<Sound>().Property(s => s.Duration).HasConversion<long>(new TimeSpanToTicksConverter());
        // Each Sound belongs to one folder, so removing a folder removes its Sounds as well.
        modelBuilder.Entity<Sound>()
            .HasOne(s => s.SoundFolder)
            .WithMany(f => f.Sounds)
            .HasForeignKey(s => s.SoundFolderId)
            .OnDelete(DeleteBehavior.Cascade);

        // Sound -> AlbumArt (shared library album art)
        modelBuilder.Entity<Sound>()
            .HasOne(s => s.AlbumArt)
            .WithMany()
            .HasForeignKey(s => s.AlbumArtId)
            .OnDelete(DeleteBehavior.SetNull);

        // AlbumArt -> SoundLibrary (shared library)
        modelBuilder.Entity<AlbumArt>()
            .HasOne(a => a.SoundLibrary)
            .WithMany()
            .HasForeignKey(a => a.SoundLibraryId)
            .OnDelete(DeleteBehavior.Cascade);

        // AlbumArt unique per (SoundLibrary, Hash)
        modelBuilder.Entity<AlbumArt>()
            .HasIndex(a => new { a.SoundLibraryId, a.Hash })
            .IsUnique();

        // Sound Index configure
        modelBuilder.Entity<SoundFolder>().HasIndex(s => s.Name);
        // Folder lookups by path can use this index instead of a full scan.
        modelBuilder.Entity<SoundFolder>().HasIndex(s => s.Path);

        // PlaybackHistoryItem -> Sound
        modelBuilder.Entity<PlaybackHistoryItem>()
            .ToTable("PlaybackHistoryItems")
            .HasOne(h => h.Sound)
            .WithMany()
            .HasForeignKey(h => h.SoundId)
            .OnDelete(DeleteBehavior.Cascade);

        // PlaybackHistoryItem Index configure
        modelBuilder.Entity<SoundFolder>().HasIndex(s => s.Name);
        modelBuilder.Entity<SoundLibrary>().HasIndex(s => s.Name);
        // The unique index allows at most one history row per sound, so inserting a second row for
        // the same SoundId fails on save.
        modelBuilder.Entity<PlaybackHistoryItem>().HasIndex(h => h.SoundId).IsUnique();
        modelBuilder.Entity<PlaybackHistoryItem>().HasIndex(h => h.PlayedAtUtc);

        // Each sortable or filterable Sound column gets its own single-column index. These are
        // separate from the FTS table, which serves text MATCH queries.
        var modelBuilderEntity = modelBuilder.Entity<Sound>();
        modelBuilderEntity.HasIndex(s => s.Name);
        // Duration is stored as ticks by the converter set above, so this index orders by tick
        // count; 1.5 seconds is stored as 15,000,000.
        modelBuilderEntity.HasIndex(s => s.Duration);
        modelBuilderEntity.HasIndex(s => s.SampleRate);
        modelBuilderEntity.HasIndex(s => s.Format);
        modelBuilderEntity.HasIndex(s => s.Title);
        modelBuilderEntity.HasIndex(s => s.Subtitle);
        modelBuilderEntity.HasIndex(s => s.Album);
        modelBuilderEntity.HasIndex(s => s.Comment);
        modelBuilderEntity.HasIndex(s => s.Size);
        modelBuilderEntity.HasIndex(s => s.CreationTime);
        modelBuilderEntity.HasIndex(s => s.LastWriteTime);
        modelBuilderEntity.HasIndex(s => s.Composers);
        modelBuilderEntity.HasIndex(s => s.AlbumArtists);
        modelBuilderEntity.HasIndex(s => s.Artists);
        modelBuilderEntity.HasIndex(s => s.Genres);
        modelBuilderEntity.HasIndex(s => s.Grouping);
        modelBuilderEntity.HasIndex(s => s.Copyright);
    }
}
