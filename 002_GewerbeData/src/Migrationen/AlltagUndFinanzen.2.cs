using Gewerbe.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    /// <inheritdoc />
    [DbContext(typeof(GewerbeDbContext))]
    [Migration("20261128183654_AlltagUndFinanzen")]
    public partial class AlltagUndFinanzen : Migration
    {
    }
}
