/*
 * Contract exposing demo-period dates and flags and the chosen edition, with three calls that set
 * the start date, note a displayed nag and extend the demo.
 */
using System;

namespace Evbevik.GUI.Shared.Utils
{
    public interface IDemoDataProvider
    {
        bool IsStartedAtLeastOnce { get; }

        void SetStartDate();

        DateTime FirstStartDate { get; }

        bool IsDemoExtended { get; }

        DateTime ExtensionDate { get; }

        DateTime LastNagDate { get; }

        void NotifyNagDisplayed();

        void ExtendDemo();

        bool AskForEdition { get; }

        Edition ChosenEdition { get; }
    }
}
