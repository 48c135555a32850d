-- The 3ds Max command that opens the Raya panel (TalmeNex.Raya.Max.RayaEntry.OpenPanel).
-- Run once, or put into 3ds Max's startup scripts; then add "Raya" to a toolbar or menu.
macroScript Raya
    category:"Raya Design"
    buttonText:"Raya"
    tooltip:"Raya Design"
(
    (dotNetClass "TalmeNex.Raya.Max.RayaEntry").OpenPanel()
)
