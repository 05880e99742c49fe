/*
 * Holds the definition and attributes of a stored procedure or function as settable properties;
 * RoutineType defaults to Procedure.
 */
using System;
using System.Collections.Generic;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// Stored procedure or function definition (CREATE PROCEDURE/FUNCTION payload).
/// </summary>
public sealed class RoutineInfo
{
    public string Schema { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ObjectType RoutineType { get; set; } = ObjectType.Procedure;
    public string Definition { get; set; } = string.Empty;
    public IReadOnlyList<RoutineParameterInfo> Parameters { get; set; } = Array.Empty<RoutineParameterInfo>();
    /// <summary>
    /// Nullable and unset by default; a procedure has no return type in MySQL, so it may stay null.
    /// </summary>
    public string? ReturnType { get; set; }
    public bool IsDeterministic { get; set; }
    /// <summary>
    /// DataAccess and SqlSecurity start as CONTAINS SQL and DEFINER until assigned.
    /// </summary>
    public string DataAccess { get; set; } = "CONTAINS SQL";

    /// <summary>DEFINER / INVOKER.</summary>
    public string SqlSecurity { get; set; } = "DEFINER";
    public string? Definer { get; set; }
    public string? Comment { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
}
