using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DormeRo.Tests
{
    /// <summary>
    /// Reads the config tool's XAML and follows each binding path as WPF would, from the type the
    /// element binds to: the window's view model, a view's d:DataContext, an element's DataContext
    /// binding, or the items of the ItemsSource (or the Content) its templates show. WPF binds to
    /// public properties only, and reports a path it cannot follow nowhere but in a trace.
    /// Bindings to other elements (ElementName, a RelativeSource other than the window's or the
    /// view's DataContext) are about WPF's own types and are not followed; nor are the values of
    /// enum description lists, which are dynamic objects. The types are read as metadata, against
    /// the framework's reference assemblies, as Mono has no WPF to load them with.
    /// </summary>
    static class ConfigToolViewsCheck
    {
        static readonly XNamespace Design = "http://schemas.microsoft.com/expression/blend/2008";

        /// <summary>The properties the views use that bind both ways by default, so their source must be settable.</summary>
        static readonly string[] TwoWay = { "TextBox.Text", "CheckBox.IsChecked", "RadioButton.IsChecked", "ComboBox.SelectedValue", "ComboBox.SelectedItem",
            "ComboBox.SelectedIndex", "ListBox.SelectedItem", "IntegerUpDown.Value", "DateTimeUpDown.Value" };

        /// <summary>What does not resolve, and the view model's commands no view binds.</summary>
        public static string[] Problems(string srcDir, string programDir, string frameworkDir)
        {
            var paths = Directory.GetFiles(frameworkDir, "*.dll").Concat(Directory.GetFiles(Path.Combine(frameworkDir, "Facades"), "*.dll"))
                .Concat(Directory.GetFiles(programDir, "*.dll")).Concat(new[] { Path.Combine(programDir, "DormeRo Config.exe") });
            using (var context = new MetadataLoadContext(new PathAssemblyResolver(paths), "mscorlib"))
            {
                Assembly tool = context.LoadFromAssemblyPath(Path.Combine(programDir, "DormeRo Config.exe"));
                var problems = new List<string>();
                var boundCommands = new HashSet<string>();
                Type viewModel = tool.GetType("BRIRONO.DormeRo.Client.Platform.ConfigTool.MainViewModel");
                foreach (string file in Directory.GetFiles(srcDir, "*.xaml").OrderBy(f => f))
                {
                    XElement root = XDocument.Load(file).Root;
                    var check = new FileCheck { File = Path.GetFileName(file), Problems = problems, BoundCommands = boundCommands, Context = context, ViewModel = viewModel };
                    check.Root = check.DesignType(root);
                    check.Walk(root, check.Root, null);
                }
                return problems.Concat(UnboundCommands(viewModel, boundCommands)).ToArray();
            }
        }

        static IEnumerable<string> UnboundCommands(Type viewModel, HashSet<string> boundCommands)
        {
            foreach (PropertyInfo command in viewModel.GetProperties().Where(p => IsCommand(p.PropertyType)))
            {
                // These two are run by the window's Closing and Deactivated handlers.
                if (!boundCommands.Contains(command.Name) && command.Name != "WindowClosing" && command.Name != "WindowDeactivated")
                    yield return "no view binds MainViewModel." + command.Name;
            }
        }

        static bool IsCommand(Type type)
        {
            return type.GetInterfaces().Any(i => i.FullName == "System.Windows.Input.ICommand");
        }

        class FileCheck
        {
            public string File;
            public List<string> Problems;
            public HashSet<string> BoundCommands;
            public MetadataLoadContext Context;
            public Type ViewModel;
            public Type Root;

            /// <summary>A dynamic or unknown type, whose members are not followed.</summary>
            Type Unknown { get { return Context.CoreAssembly.GetType("System.Object"); } }

            public void Walk(XElement element, Type context, Type templateContext)
            {
                string name = element.Name.LocalName;
                if (name == "DataTemplate" || name == "HierarchicalDataTemplate")
                {
                    context = templateContext;
                    templateContext = null;
                }
                XAttribute dataContext = element.Attributes().FirstOrDefault(a => a.Name.LocalName == "DataContext" && a.Name.Namespace == XNamespace.None);
                if (dataContext != null)
                    context = Resolve(element, dataContext.Value, context);
                context = DesignType(element) ?? context;

                foreach (XAttribute attribute in element.Attributes().Where(a => a.Name.Namespace == XNamespace.None && a != dataContext))
                    Resolve(element, attribute.Value, context, true, TwoWay.Contains(name + "." + attribute.Name.LocalName));
                if (name == "Binding")
                    Resolve(element, element, context);

                Type items = ItemType(Resolve(element, Attribute(element, "ItemsSource"), context, false));
                Type content = Resolve(element, Attribute(element, "Content"), context, false);
                foreach (XElement child in element.Elements())
                {
                    string property = child.Name.LocalName;
                    Type childTemplate = templateContext;
                    if (property.EndsWith(".ItemTemplate") || property.EndsWith(".ItemTemplateSelector"))
                        childTemplate = items;
                    else if (property.EndsWith(".ContentTemplate") || property.EndsWith(".ContentTemplateSelector"))
                        childTemplate = content;
                    Walk(child, context, childTemplate);
                }
            }

            static string Attribute(XElement element, string name)
            {
                XAttribute attribute = element.Attribute(name);
                return attribute == null ? null : attribute.Value;
            }

            /// <summary>The type a d:DataContext="{d:DesignInstance prefix:Type}" names.</summary>
            public Type DesignType(XElement element)
            {
                XAttribute design = element.Attribute(Design + "DataContext");
                if (design == null)
                    return null;
                Match m = Regex.Match(design.Value, @"DesignInstance\s+(?:Type=)?(\w+):([\w+]+)");
                string ns = Regex.Match(element.GetNamespaceOfPrefix(m.Groups[1].Value).NamespaceName, "clr-namespace:([^;]+)").Groups[1].Value;
                Type type = Context.GetAssemblies().Select(a => a.GetType(ns + "." + m.Groups[2].Value)).FirstOrDefault(t => t != null);
                if (type == null)
                    Problems.Add(File + ": no type " + design.Value);
                return type;
            }

            /// <summary>
            /// Follows a {Binding} or {local:TextBoxBinding} value (or a Binding element) from the
            /// context; returns the type it ends on, Unknown where that is unknown.
            /// </summary>
            Type Resolve(XElement element, object binding, Type context, bool report = true, bool twoWay = false)
            {
                var parts = new Dictionary<string, string>();
                if (binding is XElement)
                {
                    foreach (XAttribute a in ((XElement)binding).Attributes().Where(a => a.Name.Namespace == XNamespace.None))
                        parts[a.Name.LocalName] = a.Value;
                }
                else
                {
                    Match m = Regex.Match((string)binding ?? "", @"^\{(Binding|\w+:TextBoxBinding)\b\s*(.*)\}$");
                    if (!m.Success)
                        return Unknown;
                    foreach (string part in Split(m.Groups[2].Value))
                    {
                        int eq = part.IndexOf('=');
                        if (eq < 0 || part.IndexOf('{') >= 0 && part.IndexOf('{') < eq)
                            parts["Path"] = part;
                        else
                            parts[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
                    }
                }
                string path;
                parts.TryGetValue("Path", out path);
                path = (path ?? "").Trim();
                if (parts.ContainsKey("ElementName") || parts.ContainsKey("Source"))
                    return Unknown;
                string relative;
                if (parts.TryGetValue("RelativeSource", out relative))
                {
                    // The window's DataContext is the view model; a view's is its d:DataContext.
                    if (!path.StartsWith("DataContext"))
                        return Unknown;
                    context = relative.Contains("AncestorType=Window") ? ViewModel : relative.Contains("AncestorType=UserControl") ? Root : null;
                    if (context == null)
                        return Unknown;
                    path = path.Substring("DataContext".Length).TrimStart('.');
                }
                if (context == null)
                {
                    if (report)
                        Problems.Add(File + ": " + element.Name.LocalName + " binds '" + path + "' where the DataContext is not known");
                    return Unknown;
                }
                Type type = context;
                foreach (string segment in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (type == Unknown || type.GetInterfaces().Any(i => i.FullName == "System.Dynamic.IDynamicMetaObjectProvider"))
                        return Unknown;
                    PropertyInfo property = new[] { type }.Concat(type.GetInterfaces()).Select(t => t.GetProperty(segment, BindingFlags.Public | BindingFlags.Instance)).FirstOrDefault(p => p != null);
                    if (property == null)
                    {
                        Problems.Add(File + ": " + element.Name.LocalName + " binds '" + path + "': " + type.Name + " has no public property " + segment);
                        return Unknown;
                    }
                    type = property.PropertyType;
                    string mode;
                    if (twoWay && segment == path.Split('.').Last() && (property.SetMethod == null || !property.SetMethod.IsPublic)
                        && !(parts.TryGetValue("Mode", out mode) && mode.StartsWith("One")))
                        Problems.Add(File + ": " + element.Name.LocalName + " binds '" + path + "' both ways, but " + segment + " cannot be set");
                    if (IsCommand(type) && property.DeclaringType == ViewModel)
                        BoundCommands.Add(segment);
                }
                return type;
            }

            /// <summary>The markup extension's arguments, split at the commas outside braces.</summary>
            static IEnumerable<string> Split(string arguments)
            {
                int depth = 0, start = 0;
                for (int i = 0; i <= arguments.Length; i++)
                {
                    if (i == arguments.Length || arguments[i] == ',' && depth == 0)
                    {
                        if (arguments.Substring(start, i - start).Trim().Length > 0)
                            yield return arguments.Substring(start, i - start).Trim();
                        start = i + 1;
                    }
                    else if (arguments[i] == '{') depth++;
                    else if (arguments[i] == '}') depth--;
                }
            }

            /// <summary>The type of a list's items, Unknown where it is not known.</summary>
            Type ItemType(Type list)
            {
                if (list.IsArray)
                    return list.GetElementType();
                Type enumerable = list.GetInterfaces().Concat(new[] { list }).FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition().FullName == "System.Collections.Generic.IEnumerable`1");
                return enumerable == null ? Unknown : enumerable.GetGenericArguments()[0];
            }
        }
    }
}
