/*
 * Gives this partial Entity Framework Core migration class an explicit public parameterless
 * constructor that does no work of its own.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable IDE1006 // Naming Styles
namespace quadavan.Migrations
{
    public partial class Ums_Added_PerformaceIndex : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Only the implicitly called Migration base constructor runs here.
        /// </summary>
        public Ums_Added_PerformaceIndex()
        {
        }
    }
}
#pragma warning restore IDE1006 // Naming Styles
