/*
 * Undoes the schema step in a single Down pass, running raw SQL first and then the builder's drop
 * operations in the order written. Two triggers are removed, then seven tables, then the index on
 * the document table's matter link, then the company-profile setting columns, and last the matter
 * link column itself. The index goes before its column, so that column is no longer indexed by the
 * time it is removed. No data is kept, so rows and setting values in the dropped tables and
 * columns are lost on rollback.
 */
namespace Gewerbe.Data.Migrationen{
    using Microsoft.EntityFrameworkCore.Migrations;
    using Gewerbe.Data;


    /// <inheritdoc />
    public partial class AlltagUndFinanzen : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // MigrationBuilder has no trigger operation, so triggers are dropped with raw SQL; IF
            // EXISTS makes each statement a no-op when the trigger is already gone, so rollback
            // does not stop here.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_Mahnungen_Update\";");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_Mahnungen_Delete\";");
            // The seven tables are dropped one after another; each DropTable removes the table
            // with all of its rows, and none of the later steps in this method refer to these
            // tables by name.
            migrationBuilder.DropTable(
                name: "Anliegen");

            migrationBuilder.DropTable(
                name: "Arbeitseintraege");

            migrationBuilder.DropTable(
                name: "Bankumsaetze");

            migrationBuilder.DropTable(
                name: "Basiszinsen");

            migrationBuilder.DropTable(
                name: "Mahnungen");

            migrationBuilder.DropTable(
                name: "Termine");

            migrationBuilder.DropTable(
                name: "WiederkehrendeRechnungen");

            // The index on Belege.AnliegenId is removed well before the column it covers, which is
            // dropped at the end of the method.
            migrationBuilder.DropIndex(
                name: "IX_Belege_AnliegenId",
                table: "Belege");

            // Each setting column on Firmenprofile is dropped separately, and the values stored in
            // it are discarded; the other columns and rows of the profile table stay.
            migrationBuilder.DropColumn(
                name: "DatevBeraternummer",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "DatevMandantennummer",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "Dauerfristverlaengerung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailBetreffAngebot",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailBetreffMahnung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailBetreffRechnung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailTextAngebot",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailTextMahnung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EmailTextRechnung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "EstVorauszahlung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "GewStVorauszahlung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "KilometerSatz",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "Kontenrahmen",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MahngebuehrStufe1",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MahngebuehrStufe2",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MahnungAbstandTage",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MahnungFristTage",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MahnungNachTagen",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "MitSteuerberatung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "StandardStundensatz",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "Voranmeldung",
                table: "Firmenprofile");

            migrationBuilder.DropColumn(
                name: "ZeittaktMinuten",
                table: "Firmenprofile");


            // The link column on Belege goes last, after its index; documents keep their rows but
            // lose their matter reference.
            migrationBuilder.DropColumn(
                name: "AnliegenId",
                table: "Belege");
        }

        
    }
}
