/*
 * Reads configuration from environment variables only. For each argument after the first, it
 * prints that text's encoding and builds a labelled QR printable, then writes all the printables
 * into one PDF at the path given first.
 */
using com.seltenex.QR;
using com.seltenex.QR.DTOs;

using Microsoft.Extensions.Configuration;

using System;
using System.Collections.Generic;
using System.IO;

namespace com.seltenex.QR.Example
{
    // example labels.pdf TEXT...: prints each text with its code and writes their labels into the PDF.
    public static class Program
    {
        public static void Main(string[] args)
        {
            var config = new ConfigurationBuilder().AddEnvironmentVariables().Build();
            var service = new QRCodeService(config);
            var labels = new List<QRPrintable>();
            // The range skips args[0], which is the output path, so the program needs at least one
            // argument.
            foreach (var text in args[1..])
            {
                Console.WriteLine($"{text}: {service.Encode(text)}");
                labels.Add(service.GenerateQRWithText(text));
            }
            File.WriteAllBytes(args[0], QRCodePrinter.CreateLabelPagesPdf(labels));
        }
    }
}
