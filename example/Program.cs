/*
 * Builds small in-memory property trees and turns each into a .NET value with
 * ExternalAutoPropsPanelSupport.ConvertTSPropertyToDnValue, printing the results. The trees are a
 * container with a nested container for Settings, a 2 by 2 array for double[,], and a plain number
 * for the Mode enum. The last call asks for a long from a Double-represented number, so it prints
 * the exception message instead of a value.
 */
using System;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Utility;

namespace Example
{
    public enum Mode
    {
        Off,
        Slow,
        Fast
    }

    public class Limits
    {
        public double Low;
        public double High;
    }

    public class Settings
    {
        public double Gain;
        public string Label;
        public Limits Range;
    }

    /// <summary>
    /// Makes a few properties with the stand-in engine in stubs/ and converts each to .NET.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Shared by every Number call; it takes the default Double representation, which is why
        /// the long request below does not match.
        /// </summary>
        private static readonly PropertyObjectType mNumberType =
            new PropertyObjectType("Number", PropertyValueTypes.PropValType_Number);

        private static readonly PropertyObjectType mContainerType =
            new PropertyObjectType("Container", PropertyValueTypes.PropValType_Container);

        private static PropertyObject Number(string name, double value)
        {
            return new PropertyObject(name, mNumberType, value);
        }

        public static void Main()
        {
            // The child names Gain, Label and Range equal the Settings field names, and Range's
            // own children equal the Limits fields.
            PropertyObject settingsProp = new PropertyObject("Settings", mContainerType,
                Number("Gain", 2.5),
                new PropertyObject("Label", new PropertyObjectType("String", PropertyValueTypes.PropValType_String), "probe A"),
                new PropertyObject("Range", mContainerType, Number("Low", -1), Number("High", 1)));
            Settings settings = ExternalAutoPropsPanelSupport.ConvertTSPropertyToDnValue<Settings>(settingsProp);
            Console.WriteLine("container: Gain={0} Label={1} Range={2}..{3}",
                settings.Gain, settings.Label, settings.Range.Low, settings.Range.High);

            // Both lower bounds are zero and each dimension has size 2, so the four unnamed
            // elements fill the matrix with the last index fastest: "[1][0]" gives offset 0*2+1=1,
            // then 1*2+0=2, the third element, 3.
            PropertyObjectType arrayType = new PropertyObjectType("Array", PropertyValueTypes.PropValType_Array,
                arrayDimensions: new ArrayDimensions(new[] { 0, 0 }, new[] { 2, 2 }));
            PropertyObject matrixProp = new PropertyObject("Matrix", arrayType,
                Number("", 1), Number("", 2), Number("", 3), Number("", 4));
            double[,] matrix = ExternalAutoPropsPanelSupport.ConvertTSPropertyToDnValue<double[,]>(matrixProp);
            Console.WriteLine("array: [0,0]={0} [0,1]={1} [1,0]={2} [1,1]={3}",
                matrix[0, 0], matrix[0, 1], matrix[1, 0], matrix[1, 1]);

            // The number 2 is the underlying value of Mode.Fast.
            Mode mode = ExternalAutoPropsPanelSupport.ConvertTSPropertyToDnValue<Mode>(Number("Mode", 2));
            Console.WriteLine("enum: {0}", mode);

            try
            {
                // The tests expect a Double-represented number asked for as long to throw a
                // type-mismatch exception, which the catch prints.
                ExternalAutoPropsPanelSupport.ConvertTSPropertyToDnValue<long>(Number("Count", 3));
            }
            catch (Exception e)
            {
                Console.WriteLine("mismatch: {0}", e.Message);
            }
        }
    }
}
