/*
 * Unit tests for ConvertTSPropertyToDnValue that build property trees with small factory helpers
 * and check the .NET values it returns. They cover scalars, references, containers filling structs
 * and classes, multi-dimensional arrays, and the exceptions thrown on mismatch. Each error test
 * checks both the exception type and that its message equals a resource symbol.
 */
using System;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Utility;
using Xunit;

namespace ExternalAutoPropsPanelSupportTests
{
    public enum Colour
    {
        Red,
        Green,
        Blue
    }

    public struct Inner
    {
        public double Value;
    }

    public struct Outer
    {
        public string Label;
        public Inner Nested;
    }

    public class Holder
    {
        public int Count;
        public Inner Nested;
    }

    public class ConversionTests
    {
        /// <summary>
        /// Builds a leaf whose representation defaults to Double, so integer cases must pass
        /// Integer64 or UnsignedInteger64 explicitly.
        /// </summary>
        private static PropertyObject Value(object value, PropertyValueTypes valueType,
            PropertyRepresentations representation = PropertyRepresentations.PropRepresentation_Double,
            string name = "Prop")
        {
            return new PropertyObject(name, new PropertyObjectType("T", valueType, representation), value);
        }

        /// <summary>
        /// Container fields must pass a name equal to the target field, since the stub finds
        /// children by exact Name.
        /// </summary>
        private static PropertyObject Number(double value, string name = "Prop")
        {
            return Value(value, PropertyValueTypes.PropValType_Number, name: name);
        }

        private static PropertyObject Container(string name, params PropertyObject[] fields)
        {
            return new PropertyObject(name, new PropertyObjectType("C", PropertyValueTypes.PropValType_Container), fields);
        }

        /// <summary>
        /// Elements are listed with the last index varying fastest, and their count should equal
        /// the product of the sizes.
        /// </summary>
        private static PropertyObject Array(int[] lowerBounds, int[] sizes, params PropertyObject[] elements)
        {
            PropertyObjectType type = new PropertyObjectType("A", PropertyValueTypes.PropValType_Array,
                arrayDimensions: new ArrayDimensions(lowerBounds, sizes));
            return new PropertyObject("Prop", type, elements);
        }

        private static T Convert<T>(PropertyObject tsProp)
        {
            return ExternalAutoPropsPanelSupport.ConvertTSPropertyToDnValue<T>(tsProp);
        }

        /// <summary>
        /// Assert.Throws requires the exact exception type, not a derived one, and the message must
        /// equal the symbol.
        /// </summary>
        private static void AssertThrowsWith<TException>(string symbol, Action convert) where TException : Exception
        {
            Assert.Equal(symbol, Assert.Throws<TException>(convert).Message);
        }

        [Fact]
        public void ScalarsConvertToTheirDotNetTypes()
        {
            // 3.9 gives 3 and -3.9 gives -3, so the conversion to int truncates toward zero rather
            // than rounding.
            Assert.Equal(3, Convert<int>(Number(3.9)));
            Assert.Equal(-3, Convert<int>(Number(-3.9)));
            Assert.Equal(2.5, Convert<double>(Number(2.5)));
            Assert.Equal(long.MinValue, Convert<long>(Value(long.MinValue, PropertyValueTypes.PropValType_Number,
                PropertyRepresentations.PropRepresentation_Integer64)));
            // ulong.MaxValue cannot be held exactly in a double, so this passes only if the value
            // is read through the unsigned 64-bit path.
            Assert.Equal(ulong.MaxValue, Convert<ulong>(Value(ulong.MaxValue, PropertyValueTypes.PropValType_Number,
                PropertyRepresentations.PropRepresentation_UnsignedInteger64)));
            // 2.0 maps to Blue, whose underlying value is 2.
            Assert.Equal(Colour.Blue, Convert<Colour>(Value(2.0, PropertyValueTypes.PropValType_Enum)));
            Assert.Equal("text", Convert<string>(Value("text", PropertyValueTypes.PropValType_String)));
            Assert.True(Convert<bool>(Value(true, PropertyValueTypes.PropValType_Boolean)));
        }

        [Fact]
        public void ReferencesConvertToPointersOrTheSameObject()
        {
            Assert.Equal(new IntPtr(0x12345678), Convert<IntPtr>(Value(0x12345678L, PropertyValueTypes.PropValType_Reference)));
            object target = new object();
            // Assert.Same passes only for the very same instance, not an equal copy.
            Assert.Same(target, Convert<object>(Value(target, PropertyValueTypes.PropValType_Reference)));
        }

        [Fact]
        public void ContainersFillStructsAndClassesByFieldName()
        {
            // Named "Nested" so the one property serves as both Outer.Nested and Holder.Nested.
            PropertyObject inner = Container("Nested", Number(1.5, "Value"));

            // Nested is given before Label, the reverse of the declaration order in Outer, so
            // fields are matched by name, not by position.
            Outer outer = Convert<Outer>(Container("Prop", inner, Value("label", PropertyValueTypes.PropValType_String, name: "Label")));
            Assert.Equal("label", outer.Label);
            Assert.Equal(1.5, outer.Nested.Value);

            // Count is an int filled from the double 7.
            Holder holder = Convert<Holder>(Container("Prop", Number(7, "Count"), inner));
            Assert.Equal(7, holder.Count);
            Assert.Equal(1.5, holder.Nested.Value);
        }

        [Fact]
        public void ArraysKeepTheirIndicesAndMayBeEmpty()
        {
            // With sizes {2, 3}, "[1][2]" gives offset 0*2+1=1, then 1*3+2=5, the sixth element,
            // 12.
            double[,] values = Convert<double[,]>(Array(new[] { 0, 0 }, new[] { 2, 3 },
                Number(0), Number(1), Number(2), Number(10), Number(11), Number(12)));
            Assert.Equal(new double[,] { { 0, 1, 2 }, { 10, 11, 12 } }, values);

            // A size of 0 in the second dimension means no elements are passed at all.
            Assert.Empty(Convert<double[,]>(Array(new[] { 0, 0 }, new[] { 2, 0 })));
        }

        [Fact]
        public void MismatchesThrowWithTheEngineResourceString()
        {
            // A Double representation is not widened to long, and below an Integer64 one is not
            // narrowed to int, even though Double to int is allowed in the scalar test.
            AssertThrowsWith<Exception>("ERR_AUTOPROPS_TYPE_MISMATCH_1_2_3", () => Convert<long>(Number(1)));
            AssertThrowsWith<Exception>("ERR_AUTOPROPS_TYPE_MISMATCH_1_2_3", () => Convert<int>(Value(1L,
                PropertyValueTypes.PropValType_Number, PropertyRepresentations.PropRepresentation_Integer64)));
            // Inner has no field named Extra, so the field sets differ.
            AssertThrowsWith<Exception>("ERR_AUTOPROPS_CONTAINERS_DO_NOT_MATCH_1_2",
                () => Convert<Inner>(Container("Prop", Number(1, "Value"), Number(2, "Extra"))));
            // A lower bound of 1 is rejected with IndexOutOfRangeException, and the exact type is
            // required.
            AssertThrowsWith<IndexOutOfRangeException>("ERR_AUTOPROPS_ARRAYS_MUST_BE_ZERO_BASED_1",
                () => Convert<double[]>(Array(new[] { 1 }, new[] { 1 }, Number(1))));
        }
    }
}
