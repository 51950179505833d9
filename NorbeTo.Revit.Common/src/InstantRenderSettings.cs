/*
 * Defines the fixed list of render engines a user can choose from and the per-user render options,
 * which are a selected engine identifier and a prompt. A new settings object starts with the first
 * listed engine and the default prompt. IsSupportedEngine is the check that the store and pipe
 * code use to reject unknown engine identifiers.
 */
using System;
using System.Collections.Generic;

namespace NorbeTo.Revit.Common
{
    public sealed class InstantRenderEngine
    {
        public InstantRenderEngine(string name, Guid id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; }

        public Guid Id { get; }
    }

    public sealed class InstantRenderSettings
    {
        private static readonly IReadOnlyList<InstantRenderEngine> SupportedEngines = new List<InstantRenderEngine>
        {
            new InstantRenderEngine("Nano Banana 2", new Guid("76868541-39A6-47D7-9F75-AC622283C7FB")),
            new InstantRenderEngine("Nano Banana Pro", new Guid("3A81DC31-4B53-4544-812C-383DB8456785")),
            new InstantRenderEngine("GPT Image 2", new Guid("3784DA13-8728-4B7C-A758-EA4B98F83E2F"))
        }.AsReadOnly();

        public const string DefaultPrompt = "Create photorealistic image.";

        public InstantRenderSettings()
        {
            // Engines[0] is the fallback used wherever an engine is unknown, so reordering the
            // list changes the default engine.
            EngineId = Engines[0].Id;
            Prompt = DefaultPrompt;
        }

        public static IReadOnlyList<InstantRenderEngine> Engines => SupportedEngines;

        public Guid EngineId { get; set; }

        public string Prompt { get; set; }

        public static bool IsSupportedEngine(Guid engineId)
        {
            foreach (var engine in Engines)
            {
                if (engine.Id == engineId)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
