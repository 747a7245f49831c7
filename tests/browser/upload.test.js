// Browser tests of the example page in Debian's chromium, run by BrowserTests.cs against the site
// that it started (SITE_URL).
const { test } = require("node:test");
const assert = require("node:assert");
const { chromium } = require("playwright-core");

// chooses the files [input, name, size] in the page, submits, and answers what the control showed
// last before the page's answer came, and what the page then listed
async function upload(files) {
	const browser = await chromium.launch({
		executablePath: "/usr/bin/chromium",
		args: ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
			"--disable-background-networking", "--disable-component-update", "--disable-sync"]
	});
	try {
		const page = await browser.newPage();
		await page.goto(process.env.SITE_URL + "/Default.aspx");
		await page.fill("input[name=Text]", "from the browser");
		for (const [input, name, size] of files)
			await page.setInputFiles(`input[name=${input}]`, { name, mimeType: "application/octet-stream", buffer: Buffer.alloc(size, "x") });
		await page.evaluate(() => {
			const div = document.getElementById("Progress");
			new MutationObserver(() => sessionStorage.setItem("shown", JSON.stringify({
				display: div.style.display,
				list: document.getElementById("Progress_UploadedListTable").innerText
			}))).observe(div, { attributes: true, childList: true, subtree: true, characterData: true });
		});
		await page.click("input[type=submit]");
		const received = await page.textContent("#received");
		return { shown: JSON.parse(await page.evaluate(() => sessionStorage.getItem("shown"))), received };
	} finally {
		await browser.close();
	}
}

test("txt over its limit", async () => {
	const { shown, received } = await upload([["File1", "big.txt", 3000], ["File2", "a.bin", 5000000]]);
	assert.equal(shown.display, "block");
	assert.match(shown.list, /^big\.txt\s+2\.9Kb\s+rejected\s+a\.bin\s+4\.8Mb\s+uploaded$/);
	assert.equal(received, "File2: a.bin (5000000 bytes)Text: from the browser");
});

test("extension not allowed", async () => {
	const { shown, received } = await upload([["File1", "c.dat", 10], ["File2", "b.txt", 12]]);
	assert.match(shown.list, /^b\.txt\s+12b\s+uploaded$/);
	assert.equal(received, "File2: b.txt (12 bytes)Text: from the browser");
});
