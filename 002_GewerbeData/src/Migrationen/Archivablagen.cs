/*
 * Creates the Archivablagen table, where each row ties one Archivdateien row to a relative path
 * and a move time. It then adds SQLite triggers that abort every update, and abort deletes unless
 * a Loeschfreigaben row exists for the linked file. Down drops the triggers, then the table.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    /// <inheritdoc />
    public partial class Archivablagen : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The triggers below reference this table, so it has to exist before they are created.
            migrationBuilder.CreateTable(
                name: "Archivablagen",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ArchivdateiId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RelativerPfad = table.Column<string>(type: "TEXT", nullable: false),
                    UmgezogenAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Archivablagen", x => x.Id);
                    // Deleting an Archivdateien row cascades here, but that cascade still meets
                    // the delete trigger. It succeeds only when the file has a release entry.
                    table.ForeignKey(
                        name: "FK_Archivablagen_Archivdateien_ArchivdateiId",
                        column: x => x.ArchivdateiId,
                        principalTable: "Archivdateien",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This unique index makes the link one-to-one, so a second entry for the same file
            // fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_Archivablagen_ArchivdateiId",
                table: "Archivablagen",
                column: "ArchivdateiId",
                unique: true);

            // No two entries may record the same target path.
            migrationBuilder.CreateIndex(
                name: "IX_Archivablagen_RelativerPfad",
                table: "Archivablagen",
                column: "RelativerPfad",
                unique: true);

            // There is no WHEN clause, so every UPDATE aborts, including one that only touches
            // GeaendertAm.
            migrationBuilder.Sql("CREATE TRIGGER \"trg_Archivablagen_Update\" BEFORE UPDATE ON \"Archivablagen\"\r\nBEGIN SELECT RAISE(ABORT, 'GoBD: Archivablagen sind unveraenderlich.'); END;");
            // The release is looked up by the linked file's id (ArchivdateiId), not by this row's
            // own Id.
            migrationBuilder.Sql("CREATE TRIGGER \"trg_Archivablagen_Delete\" BEFORE DELETE ON \"Archivablagen\"\r\nWHEN NOT EXISTS (SELECT 1 FROM \"Loeschfreigaben\" f WHERE f.\"Tabelle\" = 'Archivdateien' AND f.\"Id\" = OLD.\"ArchivdateiId\")\r\nBEGIN SELECT RAISE(ABORT, 'GoBD: Archivablagen duerfen nicht geloescht werden.'); END;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS lets Down run even when a trigger is already gone.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_Archivablagen_Delete\";");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_Archivablagen_Update\";");

            migrationBuilder.DropTable(
                name: "Archivablagen");
        }
    }
}
