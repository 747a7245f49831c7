// Client side of DrameTec.StatusPanel: keeps the panel's element.
window.DrameTec = window.DrameTec || {};
DrameTec.StatusPanel = DrameTec.StatusPanel || {};

DrameTec.StatusPanel.Instance = function (clientId)
{
	this.element = document.getElementById(clientId);
};
