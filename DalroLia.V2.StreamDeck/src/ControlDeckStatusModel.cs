/*
 * Status values for pit window, finish check and track flag, each defaulting to Unknown.
 */
namespace DalroLia.V2.StreamDeck {
    public enum ControlDeckPitWindow { Unknown, Open, NoStop, Soon, Later }
    public enum ControlDeckFinishCheck { Unknown, Safe, Short }
    public enum ControlDeckTrackFlag { Unknown, Clear, Green, Blue, Yellow, Red, Unavailable }
}
