/*
 * Lays out the report as one QuestPDF page whose header, content and footer are each a column of
 * stacked items. The private helpers only append items to the column they are given, so the order
 * of calls is the order on the page. Every visible string is looked up by key through
 * ReportLocalizedStrings.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace Main.Reporting
{
    /// <summary>
    /// The patient report: institution and patient in the header, the training overview and each
    /// assessment's images in the content, or a line saying that they are not available, and the
    /// logos in the footer.
    /// </summary>
    public class PDF_Report : IDocument
    {
        /// <summary>
        /// Both objects are only read, and only during Compose, so they must be filled before the
        /// PDF is generated.
        /// </summary>
        private readonly ReportData data;
        private readonly ReportImageData images;

        public PDF_Report(ReportData data, ReportImageData images)
        {
            this.data = data;
            this.images = images;
        }

        public void Compose(IDocumentContainer container)
        {
            container.Page(page =>
            {
                page.Header().Column(column =>
                {
                    column.Item().Text(ReportLocalizedStrings.Get("Report_Title"));
                    column.Item().Text($"{data.institutionName}, {data.institutionAddress}, {data.institutionCountry}");
                    // A null patient, as from the parameterless ReportData, prints the
                    // Report_NoPatient text after the label.
                    column.Item().Text($"{ReportLocalizedStrings.Get("Report_Patient")}: {data.currentPatient?.nameSurname ?? ReportLocalizedStrings.Get("Report_NoPatient")}");
                });
                page.Content().Column(column =>
                {
                    // Every section prints its title even when its image is missing, and the
                    // sections keep this fixed order.
                    Section(column, "Report_TrainingOverview", images.overviewChart);
                    Stabilometry(column, "Report_StabilometryFirst", images.stabilometryFirstMeasurement);
                    Stabilometry(column, "Report_StabilometryFinal", images.stabilometryFinalMeasurement);
                    Section(column, "Report_LimitsOfStabilityFirst", images.losFirstMeasurement);
                    Section(column, "Report_LimitsOfStabilityFinal", images.losFinalMeasurement);
                    Section(column, "Report_mCTSIB", images.mctsibChart);
                    Section(column, "Report_SymmetryFirst", images.symmetryFirstMeasurement);
                    Section(column, "Report_SymmetryFinal", images.symmetryFinalMeasurement);
                    Section(column, "Report_Stepping", images.steppingChart);
                    Section(column, "Report_FiveTimesSitToStand", images.ftstsChart);
                    Section(column, "Report_ROMCOP", images.romCopChart);
                });
                page.Footer().Column(column =>
                {
                    Logo(column, data.footerEquioLogo);
                    Logo(column, data.footerEllevikLogo);
                });
            });
        }

        private static void Section(ColumnDescriptor column, string titleKey, byte[] image)
        {
            column.Item().Text(ReportLocalizedStrings.Get(titleKey));
            // With no height, the image is sized to the column width.
            Image(column, image, null);
        }

        private static void Image(ColumnDescriptor column, byte[] image, float? height)
        {
            // A missing image is replaced by a visible not-available line, unlike Logo, which
            // simply adds nothing.
            if (image == null)
                column.Item().Text(ReportLocalizedStrings.Get("Report_NotAvailable"));
            else if (height == null)
                column.Item().Image(image);
            else
                column.Item().Height(height.Value).Image(image);
        }

        private void Stabilometry(ColumnDescriptor column, string titleKey, ReportImageData.StabilometryImageData measurement)
        {
            column.Item().Text(ReportLocalizedStrings.Get(titleKey));
            // The null-conditional reads make a null measurement look like four empty slots, so
            // past this check measurement is non-null. Only when all four are empty is a single
            // not-available line printed. With, say, only eyesOpenHardSurface set, all four
            // conditions still appear, and the other three each print their own not-available
            // line.
            if (measurement?.eyesOpenHardSurface == null && measurement?.eyesClosedHardSurface == null &&
                measurement?.eyesOpenSoftSurface == null && measurement?.eyesClosedSoftSurface == null)
            {
                column.Item().Text(ReportLocalizedStrings.Get("Report_NotAvailable"));
                return;
            }
            Condition(column, "Report_EyesOpenHardSurface", data.eyesOpenLogo, data.hardSurfaceLogo, measurement.eyesOpenHardSurface);
            Condition(column, "Report_EyesClosedHardSurface", data.eyesClosedLogo, data.hardSurfaceLogo, measurement.eyesClosedHardSurface);
            Condition(column, "Report_EyesOpenSoftSurface", data.eyesOpenLogo, data.softSurfaceLogo, measurement.eyesOpenSoftSurface);
            Condition(column, "Report_EyesClosedSoftSurface", data.eyesClosedLogo, data.softSurfaceLogo, measurement.eyesClosedSoftSurface);
        }

        private static void Condition(ColumnDescriptor column, string titleKey, byte[] eyesLogo, byte[] surfaceLogo, byte[] graph)
        {
            column.Item().Text(ReportLocalizedStrings.Get(titleKey));
            Logo(column, eyesLogo);
            Logo(column, surfaceLogo);
            // Each condition graph gets a fixed height of 240, rather than the column-width sizing
            // that Section uses.
            Image(column, graph, 240);
        }

        private static void Logo(ColumnDescriptor column, byte[] logo)
        {
            // Logos are drawn 24 high, and a null logo adds no item at all, so nothing marks its
            // absence.
            if (logo != null)
                column.Item().Height(24).Image(logo);
        }
    }
}
