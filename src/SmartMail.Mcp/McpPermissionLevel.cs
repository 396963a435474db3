namespace SmartMail.Mcp;

/// <summary>
/// Permission level for MCP tool execution.
/// </summary>
public enum McpPermissionLevel
{
    /// <summary>
    /// Values start at 1 and rise with risk, so a comparison like level &gt;= Write covers both
    /// Write and Destructive. A default value of 0 matches no named level.
    /// </summary>
    Read = 1,
    Write = 2,
    Destructive = 3
}

/// <summary>
/// Permission check result.
/// </summary>
public enum McpPermissionCheck
{
    /// <summary>Action is allowed.</summary>
    Allowed,
    /// <summary>Action requires explicit user confirmation before execution.</summary>
    RequiresConfirmation,
    /// <summary>Action is blocked because test mode is active.</summary>
    TestModeBlocked,
    /// <summary>Action is denied by permission policy.</summary>
    Denied
}
