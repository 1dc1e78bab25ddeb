/*
 * Holds a user name and password pair; either may be null.
 */
using System.Text.Json.Serialization;

namespace primary_service.Internal.Authorization;

public class User
{
    public string? Username { get; set; }
    public string? Password { get; set; }
}
