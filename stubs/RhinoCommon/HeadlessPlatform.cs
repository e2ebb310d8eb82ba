// Stand-in for the Eto platform that Rhino supplies: a headless one. One generic handler serves
// every handler interface the settings panel's controls need; it keeps the values set, answers
// true for Enabled and Visible, and raises CheckBox.CheckedChanged when Checked changes.
using System;
using System.Collections.Generic;
using System.Reflection;
using Eto.Forms;

namespace Rhino.UI
{
  class HeadlessPlatform : Eto.Platform
  {
    public override string ID => "Headless";

    internal static void EnsureInitialized()
    {
      if (Eto.Platform.Instance is HeadlessPlatform)
        return;
      var platform = new HeadlessPlatform();
      foreach (var handler in new[] { typeof(Panel.IHandler), typeof(GroupBox.IHandler), typeof(CheckBox.IHandler),
                                      typeof(Button.IHandler), typeof(TableLayout.IHandler) })
        platform.Add(handler, () => DispatchProxy.Create(handler, typeof(Handler)));
      Eto.Platform.Initialize(platform);
    }

    public class Handler : DispatchProxy
    {
      readonly Dictionary<string, object> values = new Dictionary<string, object>();

      protected override object Invoke(MethodInfo method, object[] args)
      {
        string name = method.Name;
        if (name.StartsWith("set_") && args.Length == 1)
        {
          string property = name.Substring(4);
          values.TryGetValue(property, out var old);
          values[property] = args[0];
          if (property == "Checked" && !Equals(old, args[0]) && values["Widget"] is CheckBox box)
            ((CheckBox.ICallback)((Eto.ICallbackSource)box).Callback).OnCheckedChanged(box, EventArgs.Empty);
          return null;
        }
        if (name.StartsWith("get_") && values.TryGetValue(name.Substring(4), out var value))
          return value;
        if (name == "get_Enabled" || name == "get_Visible")
          return true;
        return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
      }
    }
  }
}
