/*
 * Entity Framework Core context that exposes the project, panel, group, receiver, category and
 * demand-factor tables. Its model is built from the configuration classes in this assembly, then
 * several in-memory properties are excluded from mapping, then seed data is added.
 */
using Elrotia.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace Elrotia.Data;

public class ElrotiaDbContext : DbContext
{
    public ElrotiaDbContext(DbContextOptions<ElrotiaDbContext> options) : base(options) { }

    /// <summary>
    /// Each access calls Set&lt;T&gt;() rather than reading a stored field, so these getters need
    /// no initialisation in the constructor.
    /// </summary>
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<Panel> Panels => Set<Panel>();
    public DbSet<PanelGroup> PanelGroups => Set<PanelGroup>();
    public DbSet<ElectricalReceiver> Receivers => Set<ElectricalReceiver>();
    public DbSet<ReceiverCategory> Categories => Set<ReceiverCategory>();
    public DbSet<DemandFactor> DemandFactors => Set<DemandFactor>();


    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Registers every IEntityTypeConfiguration in this assembly; the Ignore calls below come
        // after it, so they still remove those properties even if a configuration class mapped
        // them.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ElrotiaDbContext).Assembly);

        // Ignored properties get no columns and are neither loaded nor saved, so their values live
        // only on the objects in memory and are lost between queries.
        modelBuilder.Entity<PanelGroup>().Ignore(g => g.RouteTree);
        modelBuilder.Entity<PanelGroup>().Ignore(g => g.RouteFormula);
        modelBuilder.Entity<PanelGroup>().Ignore(g => g.RouteLaying);
        modelBuilder.Entity<Project>().Ignore(p => p.Routes);
        modelBuilder.Entity<Panel>().Ignore(p => p.SupplyGroupId);
        modelBuilder.Entity<Panel>().Ignore(p => p.CalculatedPowerFactor);
        modelBuilder.Entity<Panel>().Ignore(p => p.UpstreamVoltageDropPercent);
        modelBuilder.Entity<Panel>().Ignore(p => p.ExternalVoltageDrop);
        modelBuilder.Entity<Panel>().Ignore(p => p.Equipment);
        modelBuilder.Entity<Panel>().Ignore(p => p.IncomingBreakerCurve);
        modelBuilder.Entity<Panel>().Ignore(p => p.IncomingBreakerAuto);
        modelBuilder.Entity<Panel>().Ignore(p => p.Method);
        modelBuilder.Entity<Panel>().Ignore(p => p.CoincidenceFactor);
        modelBuilder.Entity<PanelGroup>().Ignore(g => g.CalculatedPowerFactor);
        modelBuilder.Entity<ElectricalReceiver>().Ignore(r => r.Connection);
        modelBuilder.Entity<ElectricalReceiver>().Ignore(r => r.PlanSymbolOverride);
        modelBuilder.Entity<ElectricalReceiver>().Ignore(r => r.SocketIp44);
        modelBuilder.Entity<ElectricalReceiver>().Ignore(r => r.SocketSurface);
        modelBuilder.Entity<Project>().Ignore(p => p.Design);
        modelBuilder.Entity<Project>().Ignore(p => p.Supply);
        modelBuilder.Entity<Project>().Ignore(p => p.SchemeDetailed);
        // Seeding runs after the ignores, so seed rows are built against the final mapped model
        // and cannot carry values for the excluded properties.
        SeedData.Apply(modelBuilder);
    }
}
