/*
 * Browses the local link by mDNS: Browse sends one query for a service type, collects every
 * record that answers for the given seconds, and joins them into one SOLNOTECMdnsService per
 * instance: PTR names the instance, SRV its host, TXT its key/value pairs and A the host's address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Makaretu.Dns;

namespace SOLNOTEC.Support
{
    public class SOLNOTECMdnsService
    {
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public Dictionary<string, string> Txt { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public class SOLNOTECMdns : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        readonly List<ResourceRecord> records = new List<ResourceRecord>();

        public List<SOLNOTECMdnsService> Browse(string service, int seconds)
        {
            onConsole?.Invoke("SOLNOTECMdns Browse " + service + " " + seconds);
            var found = new List<SOLNOTECMdnsService>();
            DomainName serviceName = new DomainName(service + ".local");
            try
            {
                using (var mdns = new MulticastService())
                {
                    mdns.AnswerReceived += onAnswer;
                    mdns.Start();
                    mdns.SendQuery(serviceName, DnsClass.IN, DnsType.PTR);
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                    mdns.Stop();
                }

                List<ResourceRecord> all;
                lock (records) all = records.ToList();
                foreach (DomainName instance in all.OfType<PTRRecord>().Where(r => r.Name == serviceName).Select(r => r.DomainName).Distinct())
                {
                    var s = new SOLNOTECMdnsService { Name = instance.ToString() };
                    foreach (TXTRecord txt in all.OfType<TXTRecord>().Where(r => r.Name == instance))
                        foreach (string pair in txt.Strings)
                        {
                            int i = pair.IndexOf('=');
                            if (i > 0) s.Txt[pair.Substring(0, i)] = pair.Substring(i + 1);
                        }
                    DomainName host = all.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance)?.Target;
                    ARecord a = all.OfType<ARecord>().FirstOrDefault(r => r.Name == host);
                    if (a != null) s.Address = a.Address.ToString();
                    onConsole?.Invoke("SOLNOTECMdns found " + s.Name + " at " + s.Address);
                    found.Add(s);
                }
            }
            catch (Exception e) { onException?.Invoke("SOLNOTECMdns Browse " + service, e); }
            return found;
        }

        void onAnswer(object sender, MessageEventArgs e)
        {
            lock (records)
            {
                records.AddRange(e.Message.Answers);
                records.AddRange(e.Message.AdditionalRecords);
            }
        }

        public void Dispose()
        {
            lock (records) records.Clear();
        }
    }
}
