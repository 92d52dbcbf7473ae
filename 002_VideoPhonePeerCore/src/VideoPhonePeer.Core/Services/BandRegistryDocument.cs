/*
 * Holds the group list and active group ID that GroupRegistry saves and loads as JSON.
 */
using System.Collections.Generic;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

public sealed class BandRegistryDocument
{
    public List<GroupProfile> Groups { get; set; } = new();
    /// <summary>
    /// Empty means no active group; Load drops an ID that matches no loaded group.
    /// </summary>
    public string ActiveGroupId { get; set; } = "";
}
