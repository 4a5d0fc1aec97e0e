<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:import href="Identity.xslt"/>
	<!-- Update_IniFiles_101 sets these to True from favorites.ini and tagged.ini. -->
	<xsl:template match="/*/game">
		<xsl:copy>
			<xsl:attribute name="favorite">False</xsl:attribute>
			<xsl:attribute name="tagged">False</xsl:attribute>
			<xsl:apply-templates select="@*|node()"/>
		</xsl:copy>
	</xsl:template>
</xsl:stylesheet>
