using System;
using System.Linq;
using System.Text;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// PowerShell scripts an administrator runs against Microsoft 365 to put this gateway in
    /// front of it (Generate) and to register the application the Graph sync signs in as
    /// (GenerateGraphAppSetup).
    /// </summary>
    public static class Ms365PowerShellScriptGenerator
    {
        /// <summary>
        /// Inbound connector accepting mail only from the gateway's public addresses (comma,
        /// semicolon or space separated), enhanced filtering that skips them, and spam filtering
        /// bypassed for them. With a quarantine mode other than the first (0), Microsoft 365
        /// quarantines the mail the gateway marks with the header X-MEC-Quarantine.
        /// </summary>
        public static string Generate(string gatewayPublicIps, Enum quarantineMode)
        {
            string[] ips = (gatewayPublicIps ?? string.Empty)
                .Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(ip => ip.Trim()).Distinct().ToArray();
            if (ips.Length == 0)
                throw new ArgumentException("No gateway public IP address given", "gatewayPublicIps");

            var script = new StringBuilder();
            script.AppendLine("# Puts the mail security gateway in front of Exchange Online.");
            script.AppendLine("# Quarantine mode: " + quarantineMode);
            script.AppendLine("Connect-ExchangeOnline");
            script.AppendLine("$gatewayIps = @(" + string.Join(", ", ips.Select(ip => "'" + ip.Replace("'", "''") + "'")) + ")");
            script.AppendLine("New-InboundConnector -Name 'Mail security gateway' -ConnectorType Partner -SenderDomains '*' -RestrictDomainsToIPAddresses $true -SenderIPAddresses $gatewayIps -RequireTls $true -EFSkipIPs $gatewayIps");
            script.AppendLine("New-TransportRule -Name 'Mail security gateway: skip spam filtering' -SenderIpRanges $gatewayIps -SetSCL -1");
            if (Convert.ToInt32(quarantineMode) != 0)
                script.AppendLine("New-TransportRule -Name 'Mail security gateway: quarantine' -SenderIpRanges $gatewayIps -HeaderContainsMessageHeader 'X-MEC-Quarantine' -HeaderContainsWords 'true' -Quarantine $true");
            script.AppendLine("Disconnect-ExchangeOnline -Confirm:$false");
            return script.ToString();
        }

        /// <summary>
        /// Registers an application with the Mail.ReadWrite application permission of Microsoft
        /// Graph and a client secret, and prints the tenant id, client id and secret to enter in
        /// the Graph settings.
        /// </summary>
        public static string GenerateGraphAppSetup()
        {
            var script = new StringBuilder();
            script.AppendLine("# Registers the application the mail security gateway uses for Microsoft Graph.");
            script.AppendLine("Connect-MgGraph -Scopes 'Application.ReadWrite.All','AppRoleAssignment.ReadWrite.All'");
            script.AppendLine("$graph = Get-MgServicePrincipal -Filter \"appId eq '00000003-0000-0000-c000-000000000000'\"");
            script.AppendLine("$role = $graph.AppRoles | Where-Object { $_.Value -eq 'Mail.ReadWrite' }");
            script.AppendLine("$app = New-MgApplication -DisplayName 'Mail security gateway' -RequiredResourceAccess @{ ResourceAppId = $graph.AppId; ResourceAccess = @(@{ Id = $role.Id; Type = 'Role' }) }");
            script.AppendLine("$sp = New-MgServicePrincipal -AppId $app.AppId");
            script.AppendLine("New-MgServicePrincipalAppRoleAssignment -ServicePrincipalId $sp.Id -PrincipalId $sp.Id -ResourceId $graph.Id -AppRoleId $role.Id | Out-Null");
            script.AppendLine("$secret = Add-MgApplicationPassword -ApplicationId $app.Id -PasswordCredential @{ DisplayName = 'Mail security gateway'; EndDateTime = (Get-Date).AddYears(2) }");
            script.AppendLine("Write-Output ('TenantId: ' + (Get-MgContext).TenantId)");
            script.AppendLine("Write-Output ('ClientId: ' + $app.AppId)");
            script.AppendLine("Write-Output ('ClientSecret: ' + $secret.SecretText)");
            script.AppendLine("Write-Output ('ClientSecretEndDateUtc: ' + $secret.EndDateTime.ToUniversalTime().ToString('o'))");
            return script.ToString();
        }
    }
}
