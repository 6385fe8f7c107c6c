/*
 * Builds the first SQLite schema, made up of app-state and settings tables, a self-nested folder
 * tree, libraries rooted at a folder, per-library album art, sounds with metadata, and one history
 * row per sound. Up creates each table after the tables its foreign keys point to, then adds
 * indexes. Cascade deletes chain down: removing a folder removes its subfolders, their sounds and
 * those sounds' history rows. Removing album art or a library's root folder only nulls the
 * reference. Down drops the tables in reverse dependency order, so no foreign key is left pointing
 * at a table that is already gone.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SoundManager.DB.src.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A standalone table with no foreign keys. It holds the language setting as an
            // integer, and the window size and split ratios as REAL values.
            migrationBuilder.CreateTable(
                name: "AppStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LanguageType = table.Column<int>(type: "INTEGER", nullable: false),
                    MainWindowWidth = table.Column<double>(type: "REAL", nullable: false),
                    MainWindowHeight = table.Column<double>(type: "REAL", nullable: false),
                    SplitTopRatio = table.Column<double>(type: "REAL", nullable: false),
                    SplitLeftRatio = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppStates", x => x.Id);
                });

            // Only an autoincrement Id. It exists as the parent that AudioTermItem rows point to,
            // which is why it is created before that table.
            migrationBuilder.CreateTable(
                name: "AudioTermSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AudioTermSettings", x => x.Id);
                });

            // Booleans are stored as INTEGER columns, since SQLite has no boolean type. Every
            // column is NOT NULL, so an insert must supply each text setting, even if it is empty.
            migrationBuilder.CreateTable(
                name: "AudioUserSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AutoStartEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    TriggerPlayMode = table.Column<string>(type: "TEXT", nullable: false),
                    PlaybackDevice = table.Column<string>(type: "TEXT", nullable: false),
                    HistoryLimit = table.Column<int>(type: "INTEGER", nullable: false),
                    ExportSaveEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ExportBackupMaxCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ExportBackupMaxSizeMb = table.Column<int>(type: "INTEGER", nullable: false),
                    ExportFormat = table.Column<string>(type: "TEXT", nullable: false),
                    ExportBit = table.Column<int>(type: "INTEGER", nullable: false),
                    ExportHz = table.Column<string>(type: "TEXT", nullable: false),
                    ExportPath = table.Column<string>(type: "TEXT", nullable: false),
                    UserDataPath = table.Column<string>(type: "TEXT", nullable: false),
                    SkinStyle = table.Column<string>(type: "TEXT", nullable: false),
                    WaveformDensityLevel = table.Column<int>(type: "INTEGER", nullable: false),
                    VipBadgeEnabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AudioUserSettings", x => x.Id);
                });

            // Folders nest through ParentId, which is null for a top-level folder. The table must
            // exist before SoundLibraries, AlbumArts' parent chain and Sounds reference it.
            migrationBuilder.CreateTable(
                name: "SoundFolders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    SoundCount = table.Column<int>(type: "INTEGER", nullable: false),
                    SoundTotalSize = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ParentId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SoundFolders", x => x.Id);
                    // A self-referencing cascade: deleting a folder deletes all of its descendants
                    // in turn, and through Sounds the sounds inside them.
                    table.ForeignKey(
                        name: "FK_SoundFolders_SoundFolders_ParentId",
                        column: x => x.ParentId,
                        principalTable: "SoundFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Term items are required to belong to a settings row. Deleting that row deletes its
            // items.
            migrationBuilder.CreateTable(
                name: "AudioTermItem",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    IsDisabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Width = table.Column<int>(type: "INTEGER", nullable: false),
                    AudioTermSettingsId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AudioTermItem", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AudioTermItem_AudioTermSettings_AudioTermSettingsId",
                        column: x => x.AudioTermSettingsId,
                        principalTable: "AudioTermSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RootFolderId is optional. With the unique index defined below, one folder can be the
            // root of at most one library.
            migrationBuilder.CreateTable(
                name: "SoundLibraries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    RootFolderId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SoundLibraries", x => x.Id);
                    // SetNull keeps the library when its root folder is deleted; only the link is
                    // cleared.
                    table.ForeignKey(
                        name: "FK_SoundLibraries_SoundFolders_RootFolderId",
                        column: x => x.RootFolderId,
                        principalTable: "SoundFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Art rows belong to a library and are deleted with it. The image bytes are stored
            // inline as a BLOB.
            migrationBuilder.CreateTable(
                name: "AlbumArts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SoundLibraryId = table.Column<int>(type: "INTEGER", nullable: false),
                    Hash = table.Column<string>(type: "TEXT", nullable: false),
                    Width = table.Column<int>(type: "INTEGER", nullable: false),
                    Height = table.Column<int>(type: "INTEGER", nullable: false),
                    Data = table.Column<byte[]>(type: "BLOB", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlbumArts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AlbumArts_SoundLibraries_SoundLibraryId",
                        column: x => x.SoundLibraryId,
                        principalTable: "SoundLibraries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sounds is created after AlbumArts and SoundFolders because it holds foreign keys to
            // both. Most metadata columns are nullable text, while size, format and audio
            // properties are required.
            migrationBuilder.CreateTable(
                name: "Sounds",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    SoundFolderId = table.Column<int>(type: "INTEGER", nullable: false),
                    Duration = table.Column<long>(type: "INTEGER", nullable: false),
                    Channels = table.Column<int>(type: "INTEGER", nullable: false),
                    SampleRate = table.Column<int>(type: "INTEGER", nullable: false),
                    SampleBit = table.Column<int>(type: "INTEGER", nullable: false),
                    Format = table.Column<string>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    Subtitle = table.Column<string>(type: "TEXT", nullable: true),
                    Album = table.Column<string>(type: "TEXT", nullable: true),
                    AlbumArtists = table.Column<string>(type: "TEXT", nullable: true),
                    Artists = table.Column<string>(type: "TEXT", nullable: true),
                    Composers = table.Column<string>(type: "TEXT", nullable: true),
                    Genres = table.Column<string>(type: "TEXT", nullable: true),
                    Grouping = table.Column<string>(type: "TEXT", nullable: true),
                    Comment = table.Column<string>(type: "TEXT", nullable: true),
                    Copyright = table.Column<string>(type: "TEXT", nullable: true),
                    AlbumArtId = table.Column<int>(type: "INTEGER", nullable: true),
                    WaveformPreview = table.Column<byte[]>(type: "BLOB", nullable: true),
                    WaveformPreviewStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    WaveformPreviewUpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsMissing = table.Column<bool>(type: "INTEGER", nullable: false),
                    MissingDetectedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsUnavailable = table.Column<bool>(type: "INTEGER", nullable: false),
                    UnavailableDetectedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UnavailableReason = table.Column<string>(type: "TEXT", nullable: true),
                    Size = table.Column<long>(type: "INTEGER", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastWriteTime = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sounds", x => x.Id);
                    // Deleting an art row keeps every sound that used it and sets its AlbumArtId
                    // to null.
                    table.ForeignKey(
                        name: "FK_Sounds_AlbumArts_AlbumArtId",
                        column: x => x.AlbumArtId,
                        principalTable: "AlbumArts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting a folder deletes its sounds. That in turn cascades to their
                    // PlaybackHistoryItems rows.
                    table.ForeignKey(
                        name: "FK_Sounds_SoundFolders_SoundFolderId",
                        column: x => x.SoundFolderId,
                        principalTable: "SoundFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // History uses a 64-bit key, unlike the other tables. The unique SoundId index below
            // allows only one row per sound, and that row carries the play count.
            migrationBuilder.CreateTable(
                name: "PlaybackHistoryItems",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SoundId = table.Column<int>(type: "INTEGER", nullable: false),
                    PlayedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PlayCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlaybackHistoryItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PlaybackHistoryItems_Sounds_SoundId",
                        column: x => x.SoundId,
                        principalTable: "Sounds",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Two art rows in one library cannot share a Hash, while the same Hash may appear in
            // different libraries.
            migrationBuilder.CreateIndex(
                name: "IX_AlbumArts_SoundLibraryId_Hash",
                table: "AlbumArts",
                columns: new[] { "SoundLibraryId", "Hash" },
                unique: true);

            // Lets the cascade and any lookup of a settings row's items find them without a table
            // scan.
            migrationBuilder.CreateIndex(
                name: "IX_AudioTermItem_AudioTermSettingsId",
                table: "AudioTermItem",
                column: "AudioTermSettingsId");

            // Non-unique, so queries can order or filter history by play time without scanning the
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_PlaybackHistoryItems_PlayedAtUtc",
                table: "PlaybackHistoryItems",
                column: "PlayedAtUtc");

            // Makes a second insert for the same sound fail, so code has to update the existing
            // row instead.
            migrationBuilder.CreateIndex(
                name: "IX_PlaybackHistoryItems_SoundId",
                table: "PlaybackHistoryItems",
                column: "SoundId",
                unique: true);

            // Name and Path are indexed without uniqueness, so duplicate folder names or paths are
            // allowed.
            migrationBuilder.CreateIndex(
                name: "IX_SoundFolders_Name",
                table: "SoundFolders",
                column: "Name");

            migrationBuilder.CreateIndex(
                name: "IX_SoundFolders_ParentId",
                table: "SoundFolders",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_SoundFolders_Path",
                table: "SoundFolders",
                column: "Path");

            migrationBuilder.CreateIndex(
                name: "IX_SoundLibraries_Name",
                table: "SoundLibraries",
                column: "Name");

            // Unique, but SQLite treats NULLs as distinct in such an index, so any number of
            // libraries may have no root folder.
            migrationBuilder.CreateIndex(
                name: "IX_SoundLibraries_RootFolderId",
                table: "SoundLibraries",
                column: "RootFolderId",
                unique: true);

            // Each Sounds metadata column gets its own non-unique single-column index. Each one
            // speeds lookups on that column, but every insert or update of a sound must maintain
            // all of them.
            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Album",
                table: "Sounds",
                column: "Album");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_AlbumArtId",
                table: "Sounds",
                column: "AlbumArtId");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_AlbumArtists",
                table: "Sounds",
                column: "AlbumArtists");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Artists",
                table: "Sounds",
                column: "Artists");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Comment",
                table: "Sounds",
                column: "Comment");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Composers",
                table: "Sounds",
                column: "Composers");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Copyright",
                table: "Sounds",
                column: "Copyright");

            // The time, duration, size, format and sample-rate columns are indexed the same way as
            // the text fields.
            migrationBuilder.CreateIndex(
                name: "IX_Sounds_CreationTime",
                table: "Sounds",
                column: "CreationTime");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Duration",
                table: "Sounds",
                column: "Duration");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Format",
                table: "Sounds",
                column: "Format");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Genres",
                table: "Sounds",
                column: "Genres");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Grouping",
                table: "Sounds",
                column: "Grouping");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_LastWriteTime",
                table: "Sounds",
                column: "LastWriteTime");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Name",
                table: "Sounds",
                column: "Name");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_SampleRate",
                table: "Sounds",
                column: "SampleRate");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Size",
                table: "Sounds",
                column: "Size");

            // Supports folder lookups of sounds and the folder cascade delete.
            migrationBuilder.CreateIndex(
                name: "IX_Sounds_SoundFolderId",
                table: "Sounds",
                column: "SoundFolderId");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Subtitle",
                table: "Sounds",
                column: "Subtitle");

            migrationBuilder.CreateIndex(
                name: "IX_Sounds_Title",
                table: "Sounds",
                column: "Title");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AppStates has no foreign keys, so it can be dropped first.
            migrationBuilder.DropTable(
                name: "AppStates");

            // Items go before AudioTermSettings, which they reference.
            migrationBuilder.DropTable(
                name: "AudioTermItem");

            migrationBuilder.DropTable(
                name: "AudioUserSettings");

            // History must go before Sounds, because its SoundId points there.
            migrationBuilder.DropTable(
                name: "PlaybackHistoryItems");

            // Safe to drop now that AudioTermItem is gone.
            migrationBuilder.DropTable(
                name: "AudioTermSettings");

            // Sounds references both AlbumArts and SoundFolders, so it is dropped before either of
            // them.
            migrationBuilder.DropTable(
                name: "Sounds");

            // AlbumArts goes before SoundLibraries, which it references.
            migrationBuilder.DropTable(
                name: "AlbumArts");

            // SoundLibraries goes before SoundFolders, because of RootFolderId.
            migrationBuilder.DropTable(
                name: "SoundLibraries");

            // Last, because every remaining reference to folders, including its own ParentId link,
            // is now gone.
            migrationBuilder.DropTable(
                name: "SoundFolders");
        }
    }
}
