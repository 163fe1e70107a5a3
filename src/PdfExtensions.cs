/*
 * Pulls text from a PDF page with PdfSharp by reading its content stream and walking it
 * recursively. It yields the string operands of each Tj and TJ text-showing operator in stream
 * order.
 */
using System.Collections.Generic;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace PatentWaiter
{
    public static class PdfExtensions
    {
        public static IEnumerable<string> ExtractText(this PdfPage page)
        {
            return ExtractText(ContentReader.ReadContent(page));
        }

        /// <summary>
        /// Sequences are descended into, which also covers the array operand of TJ. Any other
        /// object, such as numeric spacing values, yields nothing.
        /// </summary>
        public static IEnumerable<string> ExtractText(this CObject cObject)
        {
            if (cObject is COperator cOperator)
            {
                if (cOperator.OpCode.Name == OpCodeName.Tj.ToString() ||
                    cOperator.OpCode.Name == OpCodeName.TJ.ToString())
                {
                    foreach (var cOperand in cOperator.Operands)
                        foreach (var txt in ExtractText(cOperand))
                            yield return txt;
                }
            }
            else if (cObject is CSequence cSequence)
            {
                foreach (var element in cSequence)
                    foreach (var txt in ExtractText(element))
                        yield return txt;
            }
            else if (cObject is CString cString)
            {
                yield return cString.Value;
            }
        }
    }
}
