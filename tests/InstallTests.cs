using LinqToDB;
using LinqToDB.Data;
using MelveVo.Plugin.Misc.BillbeeIntegration;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Configuration;

namespace BillbeeIntegration.Tests;

[Collection(nameof(HostCollection))]
public class InstallTests(HostFixture host)
{
    [Fact]
    public async Task FirstStartInstallsTablesSettingsAndTask()
    {
        await using var scope = host.CreateScope();
        var connection = scope.ServiceProvider.GetRequiredService<NopDataConnection>();
        var tables = connection.Query<string>("SELECT name FROM sqlite_master WHERE type IN ('table','index') AND name LIKE '%ZENDATRA_BB%'").ToList();
        Assert.Contains("ZENDATRA_BB_OrderSync", tables);
        Assert.Contains("ZENDATRA_BB_Log", tables);
        Assert.Contains("IX_ZENDATRA_BB_OrderSync_OrderId", tables);

        var settings = await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<BillbeeIntegrationSettings>();
        Assert.Matches(BillbeeIntegrationDefaults.SecretKeyPattern, settings.SecretKey);

        var tasks = scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>().Table;
        Assert.True(await tasks.CountAsync(task => task.Type == BillbeeIntegrationDefaults.TaskType) == 1);
    }
}
