// Stand-in for PluginConfigurator (the configurator mod's API): the text menu that replaces the
// in-game config UI, for the host program and tests. Lists every registered configurator, lets a
// "player" change a field (fires its postValueChangeEvent and saves it) or press a button.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Functionals;

namespace PluginConfig
{
    public static class StandInMenu
    {
        public static string Describe()
        {
            var sb = new StringBuilder();
            foreach (var c in PluginConfiguratorController.configs)
            {
                sb.AppendLine($"{c.displayName} ({c.guid})");
                Walk(c.rootPanel, 1, sb);
            }
            return sb.ToString();
        }

        private static void Walk(ConfigPanel p, int depth, StringBuilder sb)
        {
            foreach (var o in p.children)
            {
                sb.Append(' ', depth * 2);
                switch (o)
                {
                    case ConfigPanel s: sb.AppendLine($"> {s.displayName} ({s.guid})"); Walk(s, depth + 1, sb); break;
                    case ConfigHeader h: sb.AppendLine("# " + h.text); break;
                    case ButtonField b: sb.AppendLine($"[{b.guid}] {b.text}"); break;
                    case ConfigField f: sb.AppendLine($"{f.guid} = {f.Text}  ({f.displayName}){f.Choices}{(f.interactable ? "" : "  (disabled)")}"); break;
                }
            }
        }

        private static IEnumerable<object> Items(ConfigPanel p)
        {
            foreach (var o in p.children)
            {
                yield return o;
                if (o is ConfigPanel s) foreach (var x in Items(s)) yield return x;
            }
        }

        private static IEnumerable<object> All() => PluginConfiguratorController.configs.SelectMany(c => Items(c.rootPanel));

        /// The player sets field `guid` to `valueText`: parsed, assigned, saved, then postValueChangeEvent fires.
        public static bool Set(string guid, string valueText)
        {
            var f = All().OfType<ConfigField>().FirstOrDefault(x => x.guid == guid);
            if (f == null || !f.Apply(valueText)) return false;
            if (f.save) f.parentPanel.rootConfig.Save(guid, f.Text);
            f.Fire();
            return true;
        }

        /// The player presses button `guid`.
        public static bool Click(string guid)
        {
            var b = All().OfType<ButtonField>().FirstOrDefault(x => x.guid == guid);
            b?.Click();
            return b != null;
        }
    }
}
