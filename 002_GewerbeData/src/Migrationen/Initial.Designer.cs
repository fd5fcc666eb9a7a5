using Gewerbe.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Gewerbe.Data.Migrationen
{
    [DbContext(typeof(GewerbeDbContext))]
    [Migration("20261128162611_Initial")]
    public partial class Initial : Migration
    {
    }
}
