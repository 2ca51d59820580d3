/*
 * Code-behind for the filter page that fills its combo boxes from the filter enums once the XAML
 * controls exist.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DrateZa.Pages
{
    /// <summary>
    /// Interaction logic for FilterPage.xaml
    /// </summary>
    public partial class FilterPage : Page
    {
        public FilterPage()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates the combo boxes that this method
            // fills.
            myInit();
        }

        private void myInit()
        {
            // load all objects from enums
            foreach (FilterOperations item in Enum.GetValues(typeof(FilterOperations)).Cast<FilterOperations>().ToList())
            {
                // The port combo gets the names as strings while the severity combo gets the enum
                // values themselves, so their selected items differ in type.
                CmbPortFilterCompareOptions.Items.Add(item.ToString());
                CmbSeverityFilterCompareOptions.Items.Add(item);
            }

            foreach (SeverityLevel item in Enum.GetValues(typeof(SeverityLevel)).Cast<SeverityLevel>().ToList())
            {
                CmbSeverityFilterServerties.Items.Add(item);
            }

            foreach (ComplianceCheckResultValue item in Enum.GetValues(typeof(ComplianceCheckResultValue)).Cast<ComplianceCheckResultValue>().ToList())
            {
                CmbComplianceCheckResultFilterValue.Items.Add(item);
            }
        }
    }
}
