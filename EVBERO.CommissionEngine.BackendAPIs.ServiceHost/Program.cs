using EVBERO.CommissionEngine.BackendAPIs.ServiceHost.API;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Core.Persistence;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

// The connection string is ConnectionStrings:Commission (appsettings.json, or the environment
// variable ConnectionStrings__Commission). The service reads its other settings from the
// environment itself.
builder.Services.AddDbContext<CommissionContext>(options => options
    .UseNpgsql(builder.Configuration.GetConnectionString("Commission"))
    .UseLazyLoadingProxies());
builder.Services.AddScoped<IUnitOfWork, UnitOfWork>();
builder.Services.AddScoped<ICommissionServies, CommissionServies>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<CommissionContext>().ApplySchema();
}

app.MapCommissionApi();

app.Run();
