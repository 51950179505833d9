/*
 * Holds a workspace project's metadata together with its nodes, ports and connections. Each list
 * starts empty, so a project without a graph has empty lists rather than null.
 */
using System;
using System.Collections.Generic;

namespace NorbeTo.Core.Workspaces;

public class WorkspaceProjectDto
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string CoverUrl { get; set; }

    public string Folder { get; set; }

    public string ColorHex { get; set; }

    public bool IsFavorite { get; set; }

    public bool IsHidden { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>Версия приложения, под которой был сохранён проект</summary>
    public string AppVersion { get; set; } = "unknown";

    public List<NodeDto> Nodes { get; set; } = new();

    public List<NodePortDto> Ports { get; set; } = new();

    public List<NodeConnectionDto> Connections { get; set; } = new();
}
