/*
 * Five ordered states, numbered zero to four, ending with Ready.
 */
namespace OdinsEye {
  internal enum Access {
    NoWorld = 0,
    NotHost = 1,
    DevCommandsOff = 2,
    NeedsConfirm = 3,
    Ready = 4
  }
}
