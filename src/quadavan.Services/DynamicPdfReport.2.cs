/*
 * Renders a PDF from a ReportOutputDto using the DynamicPDF layout engine. DoPdfReport loads the
 * template into a DocumentLayout, binds the generation time, filter text, operator name, records
 * and a record-limit notice by name, lays out the document and draws it to bytes. It returns null
 * when there are no records or when layout or drawing throws. Cumulative timings go to the console
 * after each step.
 */
using System;

using ceTe.DynamicPDF;
using ceTe.DynamicPDF.LayoutEngine;
using ceTe.DynamicPDF.ReportWriter;
using ceTe.DynamicPDF.ReportWriter.Grouping;
using ceTe.DynamicPDF.ReportWriter.ReportElements;
using Castle.Core.Logging;

using quadavan.Services;
using quadavan.Reports;
using quadavan.Reports.Dtos;

namespace quadavan.Services
{
    class DynamicPdfReport
    {
        public static byte[] DoPdfReport<T>(ReportOutputDto<T> outputDto)
        {
            var records = outputDto.ReportData;
            var operatorName = outputDto.GeneratorName;
            var generationTime = outputDto.GenerationTime;
            var filters = outputDto.Filters;
            var templatePath = outputDto.TemplatePath;
            var outputLimit = outputDto.OutputLimit;

            // An empty record list skips layout entirely and returns null, so callers must handle
            // null both here and on failure.
            if (records.Count == 0)
            {
                return null;
            }

            DateTime prev = DateTime.Now;
            try
            {
                DocumentLayout layout = new DocumentLayout(templatePath);
                // prev is never reset, so each printed duration is the total time since before the
                // template load, not the time of that step alone.
                double duration = DateTime.Now.Subtract(prev).TotalMilliseconds;
                System.Console.WriteLine($"1. Create DocumentLayout object using the DLEX (report layout) file elapsed time {duration}");

                NameValueLayoutData myData = new NameValueLayoutData();
                myData.Add("GenerationTime", generationTime);
                myData.Add("filters", filters);
                myData.Add("operator", operatorName);
                // The template must refer to these exact names. The records are bound under
                // "Products" whatever their type.
                myData.Add("Products", records);
                // The notice appears only when the count equals the limit exactly. For example, a
                // limit of 500 with 500 records shows "Displaying first 500 filtered records",
                // while 499 records leave the field empty.
                myData.Add("MaxReportRecordsReached", records.Count == outputLimit ? $"Displaying first {outputLimit} filtered records" : "");

                duration = DateTime.Now.Subtract(prev).TotalMilliseconds;
                System.Console.WriteLine($"2. Create a NameValueLayoutData object with the Data elapsed time {duration}");

                Document document = layout.Layout(myData);

                duration = DateTime.Now.Subtract(prev).TotalMilliseconds;
                System.Console.WriteLine($"3. Get the Document from the DocumentLayout elapsed time {duration}");

                byte[] pdfRawBytes = document.Draw();

                duration = DateTime.Now.Subtract(prev).TotalMilliseconds;
                System.Console.WriteLine($"4. Save the Document elapsed time {duration}");
                return pdfRawBytes;
            }
            catch (Exception ee)
            {
                // On any exception the message goes to the console and the method falls through to
                // return null.
                var msg = "PDF layout exception " + ee.Message;
                Console.WriteLine(msg);
                NullLogger.Instance.Debug($"{msg}, {ee.StackTrace}");
            }

            return null;
        }            
    }
}
