/*
 * Records for the JSON snapshot an agent sends. IngestPayload is the root and carries the machine
 * identity, agent version and a timestamp. It holds one HostDto plus lists of Postgres instances,
 * services and Docker containers, and HostDto in turn holds DiskDto and ProcDto lists. Each
 * positional parameter uses the property: attribute target, so System.Text.Json maps the generated
 * property to its snake_case key.
 */
using System.Text.Json.Serialization;
namespace SyneDor;
/// <summary>
/// Memory is in megabytes and disk sizes in gigabytes; the four throughput rates are nullable, so a
/// snapshot can carry host data without them.
/// </summary>
public record HostDto(
    [property: JsonPropertyName("cpu_pct")]    double CpuPct,
    [property: JsonPropertyName("ram_total_mb")] double RamTotalMb,
    [property: JsonPropertyName("ram_used_mb")]  double RamUsedMb,
    [property: JsonPropertyName("disks")]      List<DiskDto> Disks,
    [property: JsonPropertyName("top_processes")] List<ProcDto> TopProcesses,
    [property: JsonPropertyName("net_rx_mbps")]  double? NetRxMbps,
    [property: JsonPropertyName("net_tx_mbps")]  double? NetTxMbps,
    [property: JsonPropertyName("disk_read_mbps")] double? DiskReadMbps,
    [property: JsonPropertyName("disk_write_mbps")] double? DiskWriteMbps);
public record PgDto(
    [property: JsonPropertyName("instance")]    string Instance,
    [property: JsonPropertyName("connections")] int Connections,
    [property: JsonPropertyName("ram_used_mb")] double? RamUsedMb);
public record SvcDto(
    [property: JsonPropertyName("name")]   string Name,
    [property: JsonPropertyName("status")] string Status);
public record DockerDto(
    [property: JsonPropertyName("name")]    string Name,
    [property: JsonPropertyName("state")]   string State,
    [property: JsonPropertyName("cpu_pct")] double? CpuPct,
    [property: JsonPropertyName("ram_mb")]  double? RamMb);
/// <summary>
/// Ts stays a string, so the serializer applies no date parsing and takes whatever text the sender
/// writes.
/// </summary>
public record IngestPayload(
    [property: JsonPropertyName("machine_id")]     string MachineId,
    [property: JsonPropertyName("agent_version")]  string AgentVersion,
    [property: JsonPropertyName("name")]           string Name,
    [property: JsonPropertyName("ts")]             string Ts,
    [property: JsonPropertyName("host")]           HostDto Host,
    [property: JsonPropertyName("postgres")]       List<PgDto> Postgres,
    [property: JsonPropertyName("services")]       List<SvcDto> Services,
    [property: JsonPropertyName("docker")]         List<DockerDto> Docker);
public record DiskDto(
    [property: JsonPropertyName("name")]     string Name,
    [property: JsonPropertyName("total_gb")] double TotalGb,
    [property: JsonPropertyName("used_gb")]  double UsedGb);
public record ProcDto(
    [property: JsonPropertyName("name")]   string Name,
    [property: JsonPropertyName("ram_mb")] double RamMb);
