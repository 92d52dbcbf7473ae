/*
 * Holds a list of group profiles together with the identifier of the active group.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

public sealed class BandRegistryDocument
{
    public List<GroupProfile> Groups { get; set; } = new();
    public string ActiveGroupId { get; set; } = "";
}
