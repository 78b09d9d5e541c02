/*
 * Converts TestStand PropertyObject values into .NET values, recursing through containers and
 * arrays. The generic public method calls the private type-based converter, which builds a struct
 * or class for a container by matching public instance fields to subproperties by name. For an
 * array it walks every element with NdArrayIndexer and converts each one. For a leaf it branches
 * on the TestStand value type to string, boolean, numeric or reference handling. Every failure is
 * raised as an exception whose text comes from a TestStand resource string, under the ERR_DESCR
 * category.
 */
using System;
using System.Linq;
using System.Text;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Utility
{
    public sealed class ExternalAutoPropsPanelSupport
    {
        /// <summary>
        /// Resource category used for every error message built by GetRStringMessage.
        /// </summary>
        private const string ERR_DESCR = "ERR_DESCR";

        /// <summary>

        /// Converts the specified TestStand PropertyObject to an equivalent .NET Framework value type.

        /// </summary>

        public static T ConvertTSPropertyToDnValue<T>(NationalInstruments.TestStand.Interop.API.PropertyObject tsProp)

        {

            // The result comes back boxed, so the cast only succeeds when T is exactly the type
            // produced for the property, such as float for a Single target.
            return (T)ConvertTSPropertyToDnValue(typeof(T), tsProp);

        }

        private static string GetRStringMessage(string category, string symbol, params object[] args)

        {

            // A new Engine is created on each call, and it is only used here to look up the
            // localized text.
            Engine engine = new EngineClass();

            object descr;

            string message = engine.GetResourceString(category, symbol, symbol, out descr);

            // Positional placeholders are filled in order, so a resource text of "%1 is %2" with
            // args ("X", "Number") becomes "X is Number".
            if (args != null)

            {

                for (int i = 0; i < args.Length; i++)

                    message = message.Replace("%" + (i + 1).ToString(), args[i].ToString());

            }



            return message;

        }



        private static void ThrowIfTypeMismatch(System.Type dnType, System.TypeCode expectedType, PropertyObject tsProp)

        {

            // For an enum type, GetTypeCode reports the underlying integer type, so an enum backed
            // by long passes an Int64 check.
            if (System.Type.GetTypeCode(dnType) != expectedType)

                ThrowTypeMismatchException(dnType, tsProp);

        }



        private static void ThrowTypeMismatchException(System.Type dnType, PropertyObject tsProp)

        {

            // The message arguments are the property name, its TestStand type name and the
            // requested .NET type.
            string msg = GetRStringMessage(ExternalAutoPropsPanelSupport.ERR_DESCR,



                            "ERR_AUTOPROPS_TYPE_MISMATCH_1_2_3", tsProp.Name, tsProp.Type.TypeName, dnType.ToString());

            throw new System.Exception(msg);

        }



        private static object ConvertTSDefaultNumberPropertyToDnValue(System.Type dnType, PropertyObject tsProp, int options)

        {

            object retValue = null;

            // The value is always read as a double first and then narrowed to the requested type.
            double doubleValue = tsProp.GetValNumber("", options);

            switch (System.Type.GetTypeCode(dnType))

            {

                // Conversions from double truncate toward zero, so 3.7 gives 3 for Int32 and -2.9
                // gives -2.
                case System.TypeCode.Char:   retValue = (char)doubleValue; break;

                case System.TypeCode.Single: retValue = (float)doubleValue; break;

                case System.TypeCode.Double: retValue = doubleValue; break;

                case System.TypeCode.SByte:  retValue = (sbyte)doubleValue; break;

                case System.TypeCode.Byte:   retValue = (byte)doubleValue; break;

                case System.TypeCode.Int16:  retValue = (short)doubleValue; break;

                case System.TypeCode.UInt16: retValue = (ushort)doubleValue; break;

                case System.TypeCode.Int32:  retValue = (int)doubleValue; break;

                case System.TypeCode.UInt32: retValue = (uint)doubleValue; break;

                // Int64, UInt64, Decimal, Boolean and other type codes not listed are rejected for
                // a double-represented number.
                default: ThrowTypeMismatchException(dnType, tsProp); break;

            }

            return retValue;

        }

        private static object ConvertTSNumericPropertyToDnValue(System.Type dnType, PropertyObject tsProp)

        {

            object retValue = null;

            // Enum targets read the value with different options than plain numbers.
            int options = dnType.IsEnum ? 0xC0 : 0;

            switch (tsProp.Type.Representation)

            {

                case PropertyRepresentations.PropRepresentation_Double:

                    retValue = ConvertTSDefaultNumberPropertyToDnValue(

                                dnType, tsProp, options);

                    break;

                // 64-bit TestStand integers are not narrowed, so the .NET type, or an enum's
                // underlying type, must be exactly Int64 or UInt64.
                case PropertyRepresentations.PropRepresentation_Integer64:

                    ThrowIfTypeMismatch(dnType, System.TypeCode.Int64, tsProp);

                    retValue = tsProp.GetValInteger64("", options);

                    break;

                case PropertyRepresentations.PropRepresentation_UnsignedInteger64:

                    ThrowIfTypeMismatch(dnType, System.TypeCode.UInt64, tsProp);

                    retValue = tsProp.GetValUnsignedInteger64("", options);

                    break;

            }

            // Turns the boxed integer into the enum type, for example 2 into the enum member whose
            // value is 2.
            if (dnType.IsEnum)

                return Enum.ToObject(dnType, retValue);



            return retValue;

        }



        private static object ConvertTSReferencePropertyToDnValue(System.Type dnType, PropertyObject tsProp)

        {

            object retValue = null;

            // Only the IntPtr and UIntPtr reads use these options; interface reads pass 0.
            int options = 0x10000;

            // on 64-bit process pointers are 8 bytes ('long' type)

            if(dnType == typeof(IntPtr))

                retValue = Environment.Is64BitProcess 

                            ? (IntPtr)tsProp.GetValInteger64("", options)

                            : (IntPtr)(long)tsProp.GetValNumber("", options);

            else if (dnType == typeof(UIntPtr))

                retValue = Environment.Is64BitProcess

                            ? (UIntPtr)tsProp.GetValUnsignedInteger64("", options)

                            : (UIntPtr)(ulong)tsProp.GetValNumber("", options);

            else

                retValue = tsProp.GetValInterface("", 0);

            return retValue;

        }



        private static object ConvertTSValuePropertyToDnValue(System.Type dnType, PropertyObject tsProp)

        {

            object retValue = null;

            // Number and Enum share one path; the TestStand representation is examined inside it
            // to pick the reading method.
            switch(tsProp.Type.ValueType)

            {

                case PropertyValueTypes.PropValType_String:

                    retValue = tsProp.GetValString("", 0); break;

                case PropertyValueTypes.PropValType_Boolean:

                    retValue = tsProp.GetValBoolean("", 0); break;

                case PropertyValueTypes.PropValType_Number:

                case PropertyValueTypes.PropValType_Enum:

                    retValue = ConvertTSNumericPropertyToDnValue(dnType, tsProp); break;

                case PropertyValueTypes.PropValType_Reference:

                    retValue = ConvertTSReferencePropertyToDnValue(dnType, tsProp); break;

                default:

                    throw new ArgumentException("Unexpected value type " + tsProp.Type.ValueType.ToString());

            }

            return retValue;

        }



        private static object ConvertTSPropertyToDnValue(System.Type dnType, PropertyObject tsProp)

        {

            object propValue = null;

            if(tsProp.Type.ValueType == PropertyValueTypes.PropValType_Container)

            {

                // The target needs a usable parameterless constructor. For a struct, propValue is
                // the boxed copy, so the SetValue calls below change that same box.
                propValue = Activator.CreateInstance(dnType);

                System.Reflection.FieldInfo[] fieldInfoArray = dnType.GetFields(

                                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

                // check to make sure we have equal number of data members

                if (fieldInfoArray.Length != tsProp.GetNumSubProperties(""))

                {    

                    string msg = GetRStringMessage(ExternalAutoPropsPanelSupport.ERR_DESCR,

                        "ERR_AUTOPROPS_CONTAINERS_DO_NOT_MATCH_1_2", dnType.Name, tsProp.Name);

                    throw new Exception(msg);

                }



                foreach(System.Reflection.FieldInfo fi in fieldInfoArray)

                {

                    PropertyObject tsMemberProp = tsProp.GetPropertyObject(fi.Name, 0);

                    // Recursion allows nested containers and arrays inside fields.
                    object fieldData = ConvertTSPropertyToDnValue(fi.FieldType, tsMemberProp);

                    fi.SetValue(propValue, fieldData);

                }

            }

            else if (tsProp.Type.ValueType == PropertyValueTypes.PropValType_Array)

            {

                ArrayDimensions tsArrayDims = tsProp.Type.ArrayDimensions;

                // dnType must be an array type here, because its element type drives both array
                // creation and the per-element conversion.
                System.Type dnElementType = dnType.GetElementType();

                // we only support zero based arrays

                foreach (int i in tsArrayDims.GetLowerBounds())

                {

                    if (i != 0)

                    {

                        string msg = GetRStringMessage(ExternalAutoPropsPanelSupport.ERR_DESCR,

                            "ERR_AUTOPROPS_ARRAYS_MUST_BE_ZERO_BASED_1", tsProp.Name);

                        throw new IndexOutOfRangeException(msg);

                    }

                }



                {

                    int[] dims = tsArrayDims.GetDimensionsSizes();

                    // The .NET array has the same rank and sizes as the TestStand array. If any
                    // size is 0, InBounds is false and an empty array is returned.
                    System.Array dnArray = System.Array.CreateInstance(dnElementType, dims);

                    NdArrayIndexer nda = new NdArrayIndexer(dims);

                    if (nda.InBounds())

                    {

                        do

                        {

                            // Builds a lookup string such as "[1][0]" to fetch that element as a
                            // subproperty.
                            string arrayIndexStr = nda.GetIndexStr();

                            PropertyObject tsArrayElemProp = tsProp.GetPropertyObject(arrayIndexStr, 0);   

                            object arrayElemDnValue = ConvertTSPropertyToDnValue(dnElementType, tsArrayElemProp);

                            // nda.mIndex holds the current position, and it must be read before
                            // Incr advances it.
                            dnArray.SetValue(arrayElemDnValue, nda.mIndex);

                        } while (nda.Incr());

                    }

                    propValue = dnArray;

                }

            }

            else

                propValue = ConvertTSValuePropertyToDnValue(dnType, tsProp);



            return propValue;

        }



        // 

        // ExternalAutoPropsPanelSupport private classes and structs

        //

        private class NdArrayIndexer

        {

            /// <summary>
            /// Current position with one counter per dimension, starting at all zeros. Incr
            /// advances it with the first dimension changing fastest.
            /// </summary>
            public readonly int[] mIndex;

            public readonly int[] mDims;



            public NdArrayIndexer(int[] dims)

            {

                mDims = new int[dims.Length];

                mIndex = new int[dims.Length];

                // Copies the sizes so that later changes to the caller's array cannot move the
                // bounds.
                System.Array.Copy(dims, mDims, dims.Length);

            }



            public bool InBounds()

            {

                bool b = true;

                // A position is valid only when every counter is below its dimension size.
                for (int i = 0; b && i < mDims.Length; i++)

                    b = mIndex[i] < mDims[i];

                return b;

            }



            public bool Incr()

            {

                // Works like an odometer. With dims {2,3}, positions run [0][0], [1][0], [0][1],
                // [1][1], [0][2], [1][2]. One more step carries from dimension 0 into dimension 1
                // and leaves it at 3, so the method returns false.
                int carry = 1;

                for (int i = 0; i < mDims.Length && carry > 0; i++)

                {

                    // increment the current dimension and keep track of the carry

                    // the count for the current dimension might overflow and we need to carry

                    mIndex[i] += carry;

                    carry = 0;

                    // the count for the current dimension overflowed

                    if (mIndex[i] >= mDims[i])

                    {

                        // assume carry to the next dimension

                        carry = 1;

                        // ...unless we are overflowing the last dimension

                        if (i + 1 < mDims.Length)

                        {

                            // compute remainder carry 

                            // new count for the current dimension may overflow more than once

                            carry += mIndex[i] - mDims[i];

                            // set the current dimension count to zero

                            mIndex[i] = 0;

                        }

                    }

                }

                // A leftover carry means the last dimension ran past its size and the walk is
                // over.
                return carry == 0;

            }



            public string GetIndexStr()

            {

                // Reserves about four characters per dimension, and the builder grows if the
                // indices are longer.
                StringBuilder sb = new StringBuilder(mIndex.Length * 4);

                for (int i = 0; i < mIndex.Length; i++)

                {

                    sb.Append('[');

                    sb.Append(mIndex[i]);

                    sb.Append(']');

                }

                return sb.ToString();

            }

        }

    }

}
