/*
 * Holds one host's scan fields and its list of findings, with helpers that add or remove a finding
 * and copy the host with or without its findings.
 */
using System.Collections.ObjectModel;

namespace DrateZa
{
    /// <summary>
    /// One scanned machine and the findings reported for it.
    /// </summary>
    public class Host
    {
        public string Host_ip { get; set; }
        public string Host_name { get; set; }
        public string System_type { get; set; }
        public string Mac_address { get; set; }
        public string Fqdn { get; set; }
        public string Netbios { get; set; }
        public string Operating_system { get; set; }
        public string Host_scan_started { get; set; }
        public string Host_scan_started_iso { get; set; }
        public string Host_scan_ended { get; set; }
        public string Host_scan_ended_iso { get; set; }
        public bool Is_filtered { get; set; }
        public ObservableCollection<Vulnerability> Vulnerabilities { get; set; } = new ObservableCollection<Vulnerability>();

        public void AddVulnerability(Vulnerability vulnerability)
        {
            Vulnerabilities.Add(vulnerability);
        }

        /// <summary>
        /// Adds to the same list as AddVulnerability.
        /// </summary>
        public void AddMbsaVulnerability(Vulnerability vulnerability)
        {
            Vulnerabilities.Add(vulnerability);
        }

        public void RemoveVulnerability(Vulnerability vulnerability)
        {
            Vulnerabilities.Remove(vulnerability);
        }

        /// <summary>
        /// A copy of the host fields with a new list holding the same findings.
        /// </summary>
        public Host Copy()
        {
            Host host = CopyWithoutVulnerabilities();
            // The new list holds the same Vulnerability objects, so editing a finding shows in
            // both hosts, while adding or removing one does not.
            host.Vulnerabilities = new ObservableCollection<Vulnerability>(Vulnerabilities);
            return host;
        }

        public Host CopyWithoutVulnerabilities()
        {
            // MemberwiseClone also copies the Vulnerabilities reference, so it is replaced at
            // once; otherwise the copy would share the original's list.
            Host host = (Host)MemberwiseClone();
            host.Vulnerabilities = new ObservableCollection<Vulnerability>();
            return host;
        }
    }
}
