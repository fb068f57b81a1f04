// Stand-in for the cmdlets the agent's scripts call (ADSync, ActiveDirectory, Kds modules, Out-String, Get-Date), run against the host model.
using System.Collections.Generic;
using System.Linq;
using WindowsHost;

namespace System.Management.Automation
{
    internal partial class Engine
    {
        private List<object> RunCommand(string name, List<(string Name, object Value)> args, List<object> input)
        {
            Dictionary<string, object> a;
            switch (name.ToLowerInvariant())
            {
                case "import-module":
                    a = Bind(args, 1, "Name");
                    _modules.Add(Text(Req(a, "Name")));
                    return None;
                case "get-date":
                    Bind(args, 0);
                    return One(DateTime.Now);
                case "out-string":
                    Bind(args, 0);
                    return One(Format(input));
                case "start-adsyncsynccycle" when _modules.Any(m => m.Replace('/', '\\').TrimEnd('\\').EndsWith("ADSync.psd1", StringComparison.OrdinalIgnoreCase)):
                    a = Bind(args, 1, "PolicyType");
                    string policy = Text(Req(a, "PolicyType"));
                    if (!policy.Equals("Delta", StringComparison.OrdinalIgnoreCase) && !policy.Equals("Initial", StringComparison.OrdinalIgnoreCase))
                        throw new RuntimeException($"Cannot bind parameter 'PolicyType'. Cannot convert value \"{policy}\" to type \"PolicyType\".");
                    HostModel.Update(h =>
                    {
                        var service = h.Services.FirstOrDefault(s => s.Name.Equals("ADSync", StringComparison.OrdinalIgnoreCase));
                        if (service == null || !ServiceProcess.ServiceController.IsRunning(service))
                            throw new TerminatingException("Unable to connect to the Synchronization Service. The service is not started.");
                        if (h.AdSync.LastCycleStart.HasValue && h.AdSync.LastCycleStart.Value.AddSeconds(h.AdSync.CycleSeconds) > DateTime.Now)
                            throw new TerminatingException($"System.InvalidOperationException: Connector: {h.Domain.DnsName} is busy.");
                        h.AdSync.LastCycleStart = DateTime.Now;
                        h.AdSync.Cycles++;
                    });
                    return One(new PSObject("SchedulerOperationStatus", ("Result", "Success")));
                case "get-adoptionalfeature":
                    a = Bind(args, 0, "Filter");
                    lock (HostModel.Sync)
                    {
                        var h = HostModel.Current;
                        var features = h.OptionalFeatures.Select(f => new PSObject("ADOptionalFeature",
                            ("DistinguishedName", $"CN={f.Name},CN=Optional Features,CN=Directory Service,CN=Windows NT,CN=Services,CN=Configuration,{h.DomainNC}"),
                            ("EnabledScopes", f.EnabledScopes.ToArray()),
                            ("FeatureScope", new[] { "ForestOrConfigurationSet" }),
                            ("Name", f.Name),
                            ("ObjectClass", "msDS-OptionalFeature"))).ToList();
                        return features.Where(f => Filter(Req(a, "Filter"), f)).Cast<object>().ToList();
                    }
                case "sync-adobject":
                    a = Bind(args, 1, "Object", "Source", "Destination");
                    lock (HostModel.Sync)
                    {
                        var h = HostModel.Current;
                        string dn = Text(Req(a, "Object"));
                        if (h.GetObject(dn) == null)
                            throw NotFound(dn, h);
                        if (new[] { "Source", "Destination" }.Where(a.ContainsKey).Any(k => !h.IsDomainController(Text(a[k]))))
                            throw new RuntimeException("Unable to contact the server. This may be because this server does not exist, it is currently down, or it does not have the Active Directory Web Services running.");
                    }
                    return None;
                case "add-kdsrootkey":
                    a = Bind(args, 1, "EffectiveTime");
                    // Without a time a new root key becomes usable after ten hours, as domain controllers wait for it to replicate.
                    HostModel.Update(h => h.KdsRootKeys.Add(a.ContainsKey("EffectiveTime") ? Convert.ToDateTime(Base(a["EffectiveTime"])) : DateTime.Now.AddHours(10)));
                    return One(Guid.NewGuid());
                case "new-adserviceaccount":
                    a = Bind(args, 1, "Name", "DisplayName", "Description", "Enabled", "DNSHostName", "PrincipalsAllowedToRetrieveManagedPassword");
                    HostModel.Update(h =>
                    {
                        string msa = Text(Req(a, "Name"));
                        bool group = a.ContainsKey("DNSHostName");
                        if (group && !h.KdsRootKeys.Any(k => k <= DateTime.Now))
                            throw new RuntimeException("Key does not exist");
                        var attrs = new Dictionary<string, List<object>>
                        {
                            ["sAMAccountName"] = new List<object> { msa + "$" },
                            ["userAccountControl"] = new List<object> { !a.ContainsKey("Enabled") || IsTrue(a["Enabled"]) ? 4096 : 4098 },
                            ["PrincipalsAllowedToRetrieveManagedPassword"] = Flatten(a.ContainsKey("PrincipalsAllowedToRetrieveManagedPassword") ? a["PrincipalsAllowedToRetrieveManagedPassword"] : null)
                                .Select(p => (object)(h.FindSam(Text(p)) ?? h.FindSam(Text(p) + "$") ?? throw NotFound(Text(p), h)).Dn).ToList()
                        };
                        foreach (var k in new[] { "DNSHostName", "DisplayName", "Description" }.Where(a.ContainsKey))
                            attrs[k] = new List<object> { Text(a[k]) };
                        if (group)
                            attrs["msDS-ManagedPasswordInterval"] = new List<object> { 30 };
                        h.AddObject($"CN={msa},CN=Managed Service Accounts,{h.DomainNC}", group ? "msDS-GroupManagedServiceAccount" : "msDS-ManagedServiceAccount", attrs);
                    });
                    return None;
                case "add-adcomputerserviceaccount":
                case "remove-adcomputerserviceaccount":
                    a = Bind(args, 2, "Identity", "ServiceAccount");
                    HostModel.Update(h => h.Modify(Account(h, Text(Req(a, "Identity"))), "msDS-HostServiceAccount",
                        new object[] { Account(h, Text(Req(a, "ServiceAccount"))).Dn }, name.StartsWith("add", StringComparison.OrdinalIgnoreCase) ? 0 : 1));
                    return None;
                case "install-adserviceaccount":
                    a = Bind(args, 1, "Identity");
                    HostModel.Update(h =>
                    {
                        string msa = Text(Req(a, "Identity"));
                        if (!h.MayUseServiceAccount(Account(h, msa), Environment.MachineName))
                            throw new RuntimeException("Cannot install service account. Error Message: 'The provided context did not match the target.'.");
                        if (!h.InstalledServiceAccounts.Contains(msa, StringComparer.OrdinalIgnoreCase))
                            h.InstalledServiceAccounts.Add(msa);
                    });
                    return None;
                case "remove-adserviceaccount":
                    a = Bind(args, 1, "Identity");
                    HostModel.Update(h => h.Delete(Account(h, Text(Req(a, "Identity")))));
                    return None;
                default:
                    throw new CommandNotFoundException($"The term '{name}' is not recognized as the name of a cmdlet, function, script file, or operable program. Check the spelling of the name, or if a path was included, verify that the path is correct and try again.");
            }
        }

        private static List<object> None => new List<object>();

        private static List<object> One(object o) => new List<object> { o };

        private static RuntimeException NotFound(string identity, HostModel h) =>
            new RuntimeException($"Cannot find an object with identity: '{identity}' under: '{h.DomainNC}'.");

        /// <summary>A computer or service account by name, with or without the trailing $.</summary>
        private static DirObject Account(HostModel h, string name) =>
            h.FindSam(name.EndsWith("$") ? name : name + "$") ?? throw NotFound(name, h);

        private static object Req(Dictionary<string, object> bound, string name) =>
            bound.TryGetValue(name, out var v) ? v : throw new RuntimeException($"Cannot process command because of one or more missing mandatory parameters: {name}.");

        /// <summary>Binds named (unique prefixes allowed) and positional arguments; the first <paramref name="positional"/> names take positions.</summary>
        private static Dictionary<string, object> Bind(List<(string Name, object Value)> args, int positional, params string[] names)
        {
            var bound = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, value) in args)
            {
                string target;
                if (name == null)
                {
                    target = names.Take(positional).FirstOrDefault(n => !bound.ContainsKey(n))
                        ?? throw new RuntimeException($"A positional parameter cannot be found that accepts argument '{Text(value)}'.");
                }
                else
                {
                    var matches = names.Where(n => n.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
                    target = matches.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? (matches.Count == 1 ? matches[0] : null)
                        ?? throw new RuntimeException($"A parameter cannot be found that matches parameter name '{name}'.");
                }
                bound[target] = value;
            }
            return bound;
        }
    }
}
