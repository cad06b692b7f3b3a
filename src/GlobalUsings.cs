// Names the crew's files use for one type.
global using ChecklistStep = Aircraft.CabinSound.SwitchStep;
global using FlowStep = Aircraft.CabinSound.SwitchStep;
