// Replacement of the maker's TuningLibrary (not to be had): the terms and conditions.
using System;
using System.Windows;

namespace TuningLibrary.BL.SharedControls.TermsAndConditions
{
    /// <summary>Accept runs accept; Decline, or closing the window otherwise, runs decline.</summary>
    public partial class TermsAndConditions : Window
    {
        readonly Action accept;
        bool accepted;

        public TermsAndConditions(Action accept, Action decline, int customerCode)
        {
            InitializeComponent();
            this.accept = accept;
            Closed += (sender, e) =>
            {
                if (!accepted) decline();
            };
        }

        void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            accepted = true;
            Close();
            accept();
        }
    }
}
