// Stand-in for the host test engine's interop API. The engine is a whole host program and is not
// to be had here, so this holds only the members the library calls, with property values kept in
// memory. It is not the engine.
using System;
using System.Linq;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum PropertyValueTypes
    {
        PropValType_Number,
        PropValType_String,
        PropValType_Boolean,
        PropValType_Enum,
        PropValType_Reference,
        PropValType_Container,
        PropValType_Array
    }

    public enum PropertyRepresentations
    {
        PropRepresentation_Double,
        PropRepresentation_Integer64,
        PropRepresentation_UnsignedInteger64
    }

    public interface Engine
    {
        string GetResourceString(string category, string symbol, string fallbackText, out object found);
    }

    /// <summary>
    /// Holds no resource strings, so every lookup gives back the fallback text it is handed.
    /// </summary>
    public class EngineClass : Engine
    {
        public string GetResourceString(string category, string symbol, string fallbackText, out object found)
        {
            found = false;
            return fallbackText;
        }
    }

    public class ArrayDimensions
    {
        private readonly int[] mLowerBounds;
        private readonly int[] mSizes;

        public ArrayDimensions(int[] lowerBounds, int[] sizes)
        {
            mLowerBounds = lowerBounds;
            mSizes = sizes;
        }

        public int[] GetLowerBounds()
        {
            return mLowerBounds;
        }

        public int[] GetDimensionsSizes()
        {
            return mSizes;
        }
    }

    public class PropertyObjectType
    {
        public PropertyObjectType(string typeName, PropertyValueTypes valueType,
            PropertyRepresentations representation = PropertyRepresentations.PropRepresentation_Double,
            ArrayDimensions arrayDimensions = null)
        {
            TypeName = typeName;
            ValueType = valueType;
            Representation = representation;
            ArrayDimensions = arrayDimensions;
        }

        public string TypeName { get; }

        public PropertyValueTypes ValueType { get; }

        public PropertyRepresentations Representation { get; }

        public ArrayDimensions ArrayDimensions { get; }
    }

    public class PropertyObject
    {
        private readonly object mValue;
        private readonly PropertyObject[] mChildren = new PropertyObject[0];

        public PropertyObject(string name, PropertyObjectType type, object value)
        {
            Name = name;
            Type = type;
            mValue = value;
        }

        /// <summary>
        /// A container's fields, or an array's elements with the last index varying fastest.
        /// </summary>
        public PropertyObject(string name, PropertyObjectType type, params PropertyObject[] children)
        {
            Name = name;
            Type = type;
            mChildren = children;
        }

        public string Name { get; }

        public PropertyObjectType Type { get; }

        /// <summary>
        /// The options argument is ignored in this stub, unlike the engine, whose option flags
        /// change how a lookup behaves.
        /// </summary>
        public double GetValNumber(string lookupString, int options)
        {
            return Convert.ToDouble(Find(lookupString).mValue);
        }

        public long GetValInteger64(string lookupString, int options)
        {
            return Convert.ToInt64(Find(lookupString).mValue);
        }

        public ulong GetValUnsignedInteger64(string lookupString, int options)
        {
            return Convert.ToUInt64(Find(lookupString).mValue);
        }

        public string GetValString(string lookupString, int options)
        {
            return (string)Find(lookupString).mValue;
        }

        public bool GetValBoolean(string lookupString, int options)
        {
            return (bool)Find(lookupString).mValue;
        }

        public object GetValInterface(string lookupString, int options)
        {
            return Find(lookupString).mValue;
        }

        public int GetNumSubProperties(string lookupString)
        {
            return Find(lookupString).mChildren.Length;
        }

        public PropertyObject GetPropertyObject(string lookupString, int options)
        {
            return Find(lookupString);
        }

        /// <summary>
        /// "" is this property, "[i][j]…" an array element, any other string a field by name.
        /// </summary>
        private PropertyObject Find(string lookupString)
        {
            if (lookupString == "")
                return this;

            if (!lookupString.StartsWith("["))
                return mChildren.First(child => child.Name == lookupString);

            string[] indices = lookupString.Substring(1, lookupString.Length - 2).Split("][");
            int[] lowerBounds = Type.ArrayDimensions.GetLowerBounds();
            int[] sizes = Type.ArrayDimensions.GetDimensionsSizes();
            int offset = 0;
            for (int i = 0; i < indices.Length; i++)
                offset = offset * sizes[i] + int.Parse(indices[i]) - lowerBounds[i];

            return mChildren[offset];
        }
    }
}
