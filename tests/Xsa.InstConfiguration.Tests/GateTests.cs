/*
 * Checks that the maintenance gate stays shut: the challenge code is 0, and code 12345 yields
 * neither interface.
 */
using Xsa.InstConfiguration;
using Xunit;

public class GateTests
{
    [Fact]
    public void MaintenanceGateRefusesAnOrdinaryCaller()
    {
        Assert.Equal(0u, xSAConfigMaintenance.GetChallengeCode());
        Assert.Null(xSAConfigMaintenance.GetMaintenanceInterface(12345));
        Assert.Null(xSAConfigTest.GetTestInterface(12345));
    }
}
