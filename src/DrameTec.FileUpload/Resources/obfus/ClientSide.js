// Client side of DrameTec.FileUploadProgress: on submit, starts the upload under the control's key
// and polls UploadProgressHandler for its progress until the module has read the whole body.
window.DrameTec = window.DrameTec || {};

DrameTec.FileUploadProgress = function (id, key, progressImageUrl, handlerUrl, refreshPeriod, formClientID,
	onProgressRefreshed, onSubmitting, onProgressStarted, onProgressStopped, showUploadedFiles, preservePlace,
	timeFormat, onFileRejected, allowedFormats, onFileCleared)
{
	var self = this;
	var form = document.getElementById(formClientID || id);
	while (form && form.tagName != "FORM")
		form = form.parentNode;
	var started, seenProgress, rejected;
	this.Uploaded = { RequestSize: 0 };

	function element(name)
	{
		return document.getElementById(id + "_" + name);
	}

	function show(name, visible)
	{
		element(name).style.display = visible ? "" : "none";
	}

	function setText(name, text)
	{
		element(name).textContent = text;
	}

	function call(callback)
	{
		if (callback)
			return callback.apply(self, Array.prototype.slice.call(arguments, 1));
	}

	function size(bytes)
	{
		if (bytes < 1024)
			return bytes + "b";
		if (bytes < 1048576)
			return (bytes / 1024).toFixed(1) + "Kb";
		return (bytes / 1048576).toFixed(1) + "Mb";
	}

	function time(seconds)
	{
		function two(n)
		{
			return (n < 10 ? "0" : "") + n;
		}
		seconds = Math.round(seconds);
		return (timeFormat || "%HOURS%:%MINUTES%:%SECONDS%s")
			.replace("%HOURS%", two(Math.floor(seconds / 3600)))
			.replace("%MINUTES%", two(Math.floor(seconds / 60) % 60))
			.replace("%SECONDS%", two(seconds % 60));
	}

	// the rule of UploadProgressModule.checkFileLength: no extension counts as "*", an empty list admits all
	function allowed(fileName)
	{
		var dot = fileName.lastIndexOf(".");
		var ext = (dot >= 0) ? fileName.substring(dot + 1).toLowerCase() : "";
		if (ext.length == 0)
			ext = "*";
		if (allowedFormats.length == 0)
			return true;
		for (var i = 0; i < allowedFormats.length; i++)
			if (allowedFormats[i][0] == ext || allowedFormats[i][0] == "*")
				return true;
		return false;
	}

	function submit(event)
	{
		if (call(onSubmitting) === false)
		{
			event.preventDefault();
			return;
		}
		var filesChosen = 0;
		var inputs = form.getElementsByTagName("input");
		for (var i = 0; i < inputs.length; i++)
		{
			if (inputs[i].type != "file" || inputs[i].value == "")
				continue;
			var fileName = inputs[i].value.replace(/^.*[\\\/]/, "");
			if (allowed(fileName))
				filesChosen++;
			else
			{
				inputs[i].value = "";
				call(onFileCleared, fileName);
			}
		}
		if (filesChosen == 0)
			return;

		// the action of a page that was posted already still holds the key of that upload
		var action = form.action.replace(/([?&])(DrameTecFileUploadSessionId|opera)=[^&]*&?/g, "$1").replace(/[?&]$/, "");
		form.action = action + (action.indexOf("?") < 0 ? "?" : "&") + "DrameTecFileUploadSessionId=" + key + (window.opera ? "&opera=1" : "");

		if (preservePlace)
			document.getElementById(id).style.visibility = "visible";
		else
			document.getElementById(id).style.display = "block";
		setText("SecondaryTotal", filesChosen);
		started = new Date().getTime();
		seenProgress = false;
		rejected = {};
		call(onProgressStarted);
		setTimeout(poll, refreshPeriod);
	}

	function poll()
	{
		var request = new XMLHttpRequest();
		request.open("GET", handlerUrl + "?DrameTecFileUploadSessionId=" + key, true);
		request.onreadystatechange = function ()
		{
			if (request.readyState != 4)
				return;
			if (request.status == 200)
			{
				(new Function(request.responseText)).call(self);
				if (!refresh())
					return;
			}
			setTimeout(poll, refreshPeriod);
		};
		request.send(null);
	}

	// shows what the handler answered; false once polling should stop
	function refresh()
	{
		var u = self.Uploaded;
		if (u.RequestSize == 0)
		{
			// before any progress the upload has not reached the module yet; after it, the key is gone
			if (!seenProgress)
				return true;
			if (showUploadedFiles)
				show("SessionLost", true);
			return false;
		}
		seenProgress = true;

		var percent = Math.floor(u.Bytes * 100 / u.RequestSize);
		var bar = element("PrimaryProgress");
		bar.style.width = percent + "%";
		bar.style.backgroundImage = "url(" + progressImageUrl + ")";
		setText("PrimaryPercent", percent);
		setText("PrimaryValue", size(u.Bytes));
		setText("PrimaryTotal", size(u.RequestSize));
		setText("SecondaryValue", u.FilesCount);
		show("FilesWord", u.FilesCount != 1);
		show("FileWord", u.FilesCount == 1);

		// entries are separated by a backslash and an "n": name/size, or name/size/limit for a rejected file
		var list = u.UploadedList ? u.UploadedList.split("\\n") : [];
		show("Uploading", u.CurrentFileName != "");
		show("Uploaded", u.CurrentFileName == "");
		setText("CurrentOperationText", u.CurrentFileName || (list.length > 0 ? list[list.length - 1].split("/")[0] : ""));

		var seconds = (new Date().getTime() - started) / 1000;
		setText("TimeElapsed", time(seconds));
		setText("TimeEstimated", time(u.Bytes > 0 ? seconds * (u.RequestSize - u.Bytes) / u.Bytes : 0));
		setText("Speed", size(seconds > 0 ? Math.round(u.Bytes / seconds) : 0) + "/s");

		if (showUploadedFiles)
		{
			var table = element("UploadedListTable");
			while (table.rows.length > 0)
				table.deleteRow(0);
			for (var i = 0; i < list.length; i++)
			{
				var entry = list[i].split("/");
				var row = table.insertRow(-1);
				row.insertCell(-1).textContent = entry[0];
				row.insertCell(-1).textContent = size(Number(entry[1]));
				row.insertCell(-1).innerHTML = element(entry.length > 2 ? "UploadedListFileCanceled" : "UploadedListFileText").innerHTML;
			}
		}

		if (u.CurrentException && !rejected[u.CurrentException])
		{
			rejected[u.CurrentException] = true;
			var exception = u.CurrentException.split("/");
			call(onFileRejected, exception[0], Number(exception[1]), Number(exception[2]));
		}
		call(onProgressRefreshed);

		if (u.Bytes == u.RequestSize)
		{
			call(onProgressStopped);
			return false;
		}
		return true;
	}

	if (form)
		form.addEventListener("submit", submit);
};
