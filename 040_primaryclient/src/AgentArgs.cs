/*
 * Option holders for the agent commands, one class per command, with every property nullable so an
 * option that is not given stays null. Each class carries the primary service connection, a
 * defaults JSON path and the crypto type and key. Only the add command also carries agent
 * credentials, and only add and remove carry an agent address, matching what
 * PrimaryClient.AddAgent and DeleteAgent send.
 */
using garretec.arg_parser;
using garretec.system.reflection;
using garretec.system.security.cryptography;
using System.Text.Json.Serialization;

namespace primary_client;

/// <summary>
/// The only agent option set with an agent username and password, the three agent values
/// PrimaryClient.AddAgent puts into the new Agent.
/// </summary>
public class AddAgentArgs
{
    public string? PrimaryAddress { get; set; }
    public string? PrimaryUsername { get; set; }
    [PrintMask] public string? PrimaryPassword { get; set; }
    public string? DefaultsJson { get; set; }
    public CryptoType? Crypto { get; set; }
    [Crypted] [PrintMask] public string? CryptoKey { get; set; }
    public string? AgentAddress { get; set; }
    public string? AgentUsername { get; set; }
    [PrintMask] public string? AgentPassword { get; set; }
}

/// <summary>
/// Holds just the agent address, the single agent field PrimaryClient.DeleteAgent sends.
/// </summary>
class RemoveAgentArgs
{
    public string? PrimaryAddress { get; set; }
    public string? PrimaryUsername { get; set; }
    [PrintMask] public string? PrimaryPassword { get; set; }
    public string? DefaultsJson { get; set; }
    public CryptoType? Crypto { get; set; }
    [Crypted] [PrintMask] public string? CryptoKey { get; set; }
    public string? AgentAddress { get; set; }
}

/// <summary>
/// Listing and clearing touch no single agent, so these two classes stop after the connection and
/// crypto options.
/// </summary>
class ListAgentArgs
{
    public string? PrimaryAddress { get; set; }
    public string? PrimaryUsername { get; set; }
    [PrintMask] public string? PrimaryPassword { get; set; }
    public string? DefaultsJson { get; set; }
    public CryptoType? Crypto { get; set; }
    [Crypted] [PrintMask] public string? CryptoKey { get; set; }
}

public class ClearAgentArgs
{
    public string? PrimaryAddress { get; set; }
    public string? PrimaryUsername { get; set; }
    [PrintMask] public string? PrimaryPassword { get; set; }
    public string? DefaultsJson { get; set; }
    public CryptoType? Crypto { get; set; }
    [Crypted] [PrintMask] public string? CryptoKey { get; set; }
}
