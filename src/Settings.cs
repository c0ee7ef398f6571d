namespace NukeStrike
{
    // The menu's choices, in the order of the preference descriptions.
    internal enum TriggerButton { BothThumbsticks, LeftThumbstick, RightThumbstick, LeftTopButton, RightTopButton, LeftBottomButton }

    internal enum Yield { Small, Medium, Large, Huge }

    // SynthCore.StyleNames, same order
    internal enum SoundStyle { SonicBoom, Cinematic, DeepRumble, SharpBlast, DistantThunder, Earthquake }

    internal enum FlightSmoothing { Auto, Interpolate, Off, Kinematic }
}
