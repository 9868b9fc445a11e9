/*
 * Describes one reflected parameter (managed type, mapped KioJsVal type, nullability and optional
 * default) for CheckArgs to accept or convert an argument.
 */
using BRIRONO.DormeRo.Client.Platform.Client;
using static BRIRONO.DormeRo.Client.Platform.Client.KioJavaScript;
using System;
using System.Reflection;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
	[Serializable]
	class AddinJSParameter
	{
		public Type ManagedType { get; private set; }
		public KioJsValType? JSType { get; private set; }
		public bool Nullable { get; private set; }
		public bool HasDefaultValue { get; private set; }
		public object DefaultValue { get; private set; }

		public AddinJSParameter(ParameterInfo param)
		{
			ManagedType = param.ParameterType;
			JSType = GenericJsHandler.TypeToKioJsValType(param.ParameterType);
			// For example int? and string count as nullable, while int does not.
			Nullable = System.Nullable.GetUnderlyingType(ManagedType) != null || !ManagedType.IsValueType;
			HasDefaultValue = param.HasDefaultValue;
			// Stays null when no default is declared.
			DefaultValue = (HasDefaultValue ? param.DefaultValue : null);
		}
	}
}
