/*
 * Builds Json.NET contracts that pick their converter from a set found by reflection. The first
 * construction scans the loaded assemblies signed with this assembly's key for concrete,
 * non-generic JsonConverter classes in the platform's namespaces. It skips classes marked with
 * ContractIgnoreAttribute and caches the types statically. Each resolver then creates its own
 * converter instances, minus those it is told to ignore, and CreateContract attaches a matching
 * converter to each contract it builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    /// <summary>
    /// Marks a converter class so the assembly scan leaves it out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    internal sealed class ContractIgnoreAttribute : Attribute
    {
        public ContractIgnoreAttribute() { }
    }
    internal sealed class KioSettingsContractResolver : DefaultContractResolver
    {
        public static readonly KioSettingsContractResolver Default = new KioSettingsContractResolver();
        private static Type[] _converterTypes;        
        private readonly JsonConverter[] _converters;
        public KioSettingsContractResolver() : this(null) { }
        public KioSettingsContractResolver(IEnumerable<Type> convertersToIgnore)
        {
            // Locking on the type object lets only one thread fill the static cache. Assemblies
            // loaded after the first scan are not rescanned.
            lock (GetType())
            {
                if (_converterTypes == null)
                {
                    var kioKeyToken = System.Reflection.Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
                    _converterTypes = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => a.GetName().GetPublicKeyToken().SequenceEqual(kioKeyToken))  /// Signed with the same key as this assembly
                        .SelectMany(a => a.GetTypes(), (a, t) => new { a, t })
                        .Where(a => a.t.IsClass && a.t.Namespace != null && a.t.Namespace.StartsWith("BRIRONO.DormeRo.Client.Platform") && !a.t.IsAbstract && !a.t.IsGenericTypeDefinition && typeof(JsonConverter).IsAssignableFrom(a.t) && !Attribute.IsDefined(a.t, typeof(ContractIgnoreAttribute)))
                        .Select(a => a.t)
                        .ToArray();
                }
            }
            var tempConverters = new List<JsonConverter>(_converterTypes.Length);
            foreach (var ct in _converterTypes)
            {
                if (convertersToIgnore == null || !convertersToIgnore.Contains(ct)) tempConverters.Add((JsonConverter)Activator.CreateInstance(ct));
            }
            _converters = tempConverters.ToArray();
        }
        protected override JsonContract CreateContract(Type objectType)
        {
            var jContract = base.CreateContract(objectType);
            // Every converter is tested against the type. When several can convert it, the last
            // one in the array wins.
            foreach (var converter in _converters) if (converter.CanConvert(objectType)) jContract.Converter = converter;
            return jContract;
        }
    }
}
