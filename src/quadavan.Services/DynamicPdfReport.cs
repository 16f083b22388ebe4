/*
 * Renders a list of report records to PDF bytes with the DynamicPDF layout engine. It loads the
 * DLEX template, fills a NameValueLayoutData with the header values and the records stored under
 * "Products", then lays out and draws the document. Null is returned when there are no records or
 * when any step throws. The elapsed time is written to the console after each step.
 */
using System;
using ceTe.DynamicPDF.LayoutEngine;
using quadavan.Reports.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    class DynamicPdfReport
    {
        public static byte[] DoPdfReport<T>(ReportOutputDto<T> outputDto)
        {
            var report = outputDto.ReportData;
            string generatorName = outputDto.GeneratorName;
            string generationTime = outputDto.GenerationTime;
            string filters = outputDto.Filters;
            string templatePath = outputDto.TemplatePath;
            int outputLimit = outputDto.OutputLimit;
            // The method exits before loading the template. Callers must handle null both for an
            // empty result and for a failure.
            if (report.Count == 0)
            {
                return null;
            }
            // Each printed time is measured from this one start point, so the values are
            // cumulative rather than the time for each step.
            DateTime start = DateTime.Now;

            try
            {
                // Create a DocumentLayout object using the DLEX (report 
                // layout) file.
                var documentLayout = new DocumentLayout(templatePath);

                double elapsedMs = DateTime.Now.Subtract(start).TotalMilliseconds;
                Console.WriteLine($"1. Create DocumentLayout object using the DLEX (report layout) file elapsed time {elapsedMs}");

                // Create a NameValueLayoutData object that holds the data 
                // that you want to merge with the data from the report layout.
                var layoutData = new NameValueLayoutData();
                layoutData.Add("GenerationTime", generationTime);
                // nameof produces the key "filters". Renaming the local variable would change the
                // field name the template receives.
                layoutData.Add(nameof(filters), filters);
                layoutData.Add("operator", generatorName);
                layoutData.Add("Products", outputDto.ReportData);
                // The notice appears only when the count equals the limit exactly. With a limit of
                // 500, 500 records show "Displaying first 500 filtered records" and 499 show
                // nothing.
                layoutData.Add("MaxReportRecordsReached",
                            report.Count == outputLimit ? $"Displaying first {outputLimit} filtered records" : "");

                elapsedMs = DateTime.Now.Subtract(start).TotalMilliseconds;
                Console.WriteLine($"2. Create a NameValueLayoutData object with the Data elapsed time {elapsedMs}");


                // Get the Document from the DocumentLayout.
                var document = documentLayout.Layout(layoutData);

                elapsedMs = DateTime.Now.Subtract(start).TotalMilliseconds;
                Console.WriteLine($"3. Get the Document from the DocumentLayout elapsed time {elapsedMs}");


                // Save the result
                var doc = document.Draw();
                elapsedMs = DateTime.Now.Subtract(start).TotalMilliseconds;
                Console.WriteLine($"4. Save the Document elapsed time {elapsedMs}");

                return doc;
            }
            catch (System.Exception e)
            {
                string errorMsg = "PDF layout exception " + e.Message;
                Console.WriteLine(errorMsg);
                // Castle's NullLogger discards everything, so the console line above is the only
                // trace of the error. Execution then falls through to return null.
                Castle.Core.Logging.NullLogger.Instance.Debug(errorMsg + ", " + e.StackTrace);
            }
            return null;
        }
    }
}
