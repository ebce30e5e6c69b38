/*
 * Lists the states a mod can be in, from missing to ready.
 */
using System.Text.Json.Serialization;

namespace DayZLink.Models;

public enum ModStatus
{
    Missing,
    NeedsUpdate,
    Queued,
    Ready
}
