/*
 * Limits a BinaryFormatter to the types passed in, as the cache controllers do; any other type
 * name aborts deserialization with an exception.
 */
using System;
using System.Runtime.Serialization;

public class CacheSerializationBinder : SerializationBinder {

	private readonly Type[] allowedTypes;

	public CacheSerializationBinder(params Type[] allowedTypes){
		this.allowedTypes = allowedTypes;
	}

	public override Type BindToType(string assemblyName, string typeName){
		foreach (Type type in allowedTypes) {
			// Matches on full type name only; the assembly name is ignored.
			if (type.FullName == typeName)
				return type;
		}
		throw new SerializationException ("Unexpected type in cache: " + typeName);
	}
}
