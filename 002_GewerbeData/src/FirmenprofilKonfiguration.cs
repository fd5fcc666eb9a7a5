/*
 * Maps the company profile to Firmenprofile; the default VAT rate, hourly rate and mileage rate
 * are stored through Skala4Konverter.
 */
using Gewerbe.Core.Profil;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

internal sealed class FirmenprofilKonfiguration : IEntityTypeConfiguration<Firmenprofil>
{
    public void Configure(EntityTypeBuilder<Firmenprofil> b)
    {
        b.ToTable("Firmenprofile");
        b.Property(x => x.StandardUstSatz).HasConversion<Skala4Konverter>();
        b.Property(x => x.StandardStundensatz).HasConversion<Skala4Konverter>();
        b.Property(x => x.KilometerSatz).HasConversion<Skala4Konverter>();
        b.Property(x => x.Akzentfarbe).HasMaxLength(9);
        // Mahnregeln, Steuertermine and Datev get no columns here, so EF Core neither saves nor
        // loads them with the profile.
        b.Ignore(x => x.Mahnregeln);
        b.Ignore(x => x.Steuertermine);
        b.Ignore(x => x.Datev);
    }
}
