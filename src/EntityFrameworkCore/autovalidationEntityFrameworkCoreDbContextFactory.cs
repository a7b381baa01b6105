using gardenor.lims.autovalidation.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using System;
using System.IO;
using System.Linq;
using Winton.Extensions.Configuration.Consul;

namespace gardenor.lims.autovalidation.EntityFrameworkCore;

/* This class is needed for EF Core console commands
 * (like Add-Migration and Update-Database commands) */
public class autovalidationEntityFrameworkCoreDbContextFactory : IDesignTimeDbContextFactory<autovalidationDbContext>
{
    public autovalidationDbContext CreateDbContext(string[] args)
    {
        var configuration = BuildConfiguration();

        // Must be set before the context is first used, matching runtime behaviour so migrations
        // see the same timestamp mapping.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        var builder = new DbContextOptionsBuilder<autovalidationDbContext>()
                    .UseNpgsql(configuration.GetConnectionString("autovalidation"));
        return new autovalidationDbContext(builder.Options);
    }

    private static IConfigurationRoot BuildConfiguration()
    {
        // Later sources override earlier ones: environment variables beat appsettings.json, and
        // Consul, when added, beats both.
        var builder = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory()).AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables();
        // Built once early only to read the Consul switch and address; the final root is rebuilt
        // below.
        var config = builder.Build();
        // Kiểm tra xem Consul có được bật không trước khi thêm cấu hình Consul
        if (config.GetValue<bool>("Consul:Enabled"))
        {
            // Lấy thông tin từ Consul
            string consulAddress = config.GetValue<string>("Consul:Host") ?? "http://localhost:8500";
            // With no Consul:Service the key becomes "/appsettings.Production.json" at the store
            // root.
            string consulFolderPath = config.GetValue<string>("Consul:Service");
            // Read through configuration, so it comes from the environment variable; e.g.
            // Development gives "svc/appsettings.Development.json".
            string appsetting = config.GetValue<string>("ASPNETCORE_ENVIRONMENT") ?? "Production";
            var consulAppSettingPath = $"{consulFolderPath}/appsettings.{appsetting}.json";
            // Thêm cấu hình Consul
            builder.AddConsul(
                consulAppSettingPath,
                options =>
                {
                    options.ConsulConfigurationOptions = cco => cco.Address = new Uri(consulAddress);
                    // Optional, so a missing key or unreachable store leaves the file and
                    // environment values in force.
                    options.Optional = true; // Đảm bảo Consul là optional
                    options.ReloadOnChange = true;
                    // Load failures are only written to stderr; the connection string then falls
                    // back to the other sources.
                    options.OnLoadException = exContext =>
                    {
                        // Xử lý lỗi nếu không thể tải cấu hình từ Consul
                        Console.Error.WriteLine("Error loading configuration from Consul: " + exContext.Exception.Message);
                    };
                });
        }

        return builder.Build();
    }
}
